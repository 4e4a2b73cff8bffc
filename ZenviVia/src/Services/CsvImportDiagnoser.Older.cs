/*
 * Guesses what kind of import a CSV is (transactions, account balances, mileage trips, equity
 * grants or vests, or holdings) and which field each column should map to. It works from the
 * header row and a sample of data rows, and gives each column a confidence and a reason, plus
 * notes for the user. Diagnose runs the flow: CollectStats tallies value shapes per column through
 * Accumulate, and LooksLikeDataRow decides whether the header line is really data. DetectTarget
 * then picks the target unless a hint is given, and one per-target diagnoser assigns fields.
 * DetectDateFormat rescans the chosen date column to pick a parse format. Each diagnoser fills
 * three parallel per-column arrays where a column keeps the first field given to it, so rule order
 * is priority order, and Build zips them into ColumnDiagnosis values.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZenviVia.Services;

/// <summary>
/// Keeps no state between calls; each Diagnose call builds its own statistics and result arrays,
/// and the only shared static data is the read-only token list.
/// </summary>
public static class CsvImportDiagnoser
{
    /// <summary>
    /// Sentinel field name meaning the column is left out; Build also substitutes it for any column
    /// that no rule reached.
    /// </summary>
    private const string Ignore = "(ignore)";
    /// <summary>
    /// Bounds the sampled work: CollectStats reads at most this many non-blank rows and
    /// DetectDateFormat at most this many non-blank date cells, so a very large file costs about
    /// the same as a 400-row one.
    /// </summary>
    private const int SampleRowCap = 400;

    /// <summary>
    /// Null headers or rows are treated as empty. A non-null targetHint skips DetectTarget; any
    /// value other than mileage, equity or holdings goes to the transactions diagnoser, with
    /// balance handling switched on only for the exact string "balances".
    /// </summary>
    public static CsvDiagnosis Diagnose(string[] headers, IReadOnlyList<string[]> rows, string? targetHint = null)
    {
        headers ??= Array.Empty<string>();
        rows ??= Array.Empty<string[]>();
        if (headers.Length == 0)
            return new CsvDiagnosis(Array.Empty<ColumnDiagnosis>(), "auto", null, "transactions", null, new List<string>(), false, "grants");

        // rowsSeen counts only the non-blank rows actually sampled; FindSplitPair compares
        // per-column fill counts against it.
        var (stats, rowsSeen) = CollectStats(headers.Length, rows);
        // The header line is judged on its own cells. When it reads as data, every diagnoser
        // replaces header names with empty strings and maps columns from content alone.
        var headerless = LooksLikeDataRow(headers);
        var notes = new List<string>();
        if (headerless)
            notes.Add("This file doesn't seem to have a header row — the first line looks like data (a date or an amount where a column name should be). We mapped the columns from their contents instead. Heads up: the first line itself won't import; if that row matters, add a header line in a text editor and re-upload.");

        string? detectNote = null;
        var target = targetHint ?? DetectTarget(headers, stats, headerless, out detectNote);
        // targetNote explains an automatic switch away from transactions; with a hint, or when
        // detection stays on transactions, there is nothing to explain.
        string? targetNote = targetHint is not null || target == "transactions" ? null : detectNote;

        // Only the transactions diagnoser receives the sample size and the shared notes list, so
        // only it can add column-related notes.
        ColumnDiagnosis[] columns = target switch
        {
            "mileage" => DiagnoseMileage(headers, stats, headerless),
            "equity" => DiagnoseEquity(headers, stats, headerless),
            "holdings" => DiagnoseHoldings(headers, stats, headerless),
            _ => DiagnoseTransactions(headers, stats, rowsSeen, headerless, balancesTarget: target == "balances", notes)
        };

        // The first column mapped to a date field drives format detection. Holdings map their date
        // to "As of date", which is not in this list, so a holdings diagnosis reports auto format
        // with no note.
        var dateIdx = Array.FindIndex(columns, c =>
            c.SuggestedField is "Date" or "Grant date" or "Vest date");
        // The format note is returned on its own and also appended to notes, so callers see it in
        // both places.
        var (format, formatNote) = DetectDateFormat(dateIdx, rows);
        if (formatNote is not null) notes.Add(formatNote);

        // An equity file whose headers mention vesting anywhere is read as vest events, otherwise
        // as grants; every other target reports grants.
        var equityTarget = target == "equity" && headers.Any(h => Norm(h).Contains("vest")) ? "vests" : "grants";
        return new CsvDiagnosis(columns, format, formatNote, target, targetNote, notes, headerless, equityTarget);
    }

    // ── pass 1: shapes of the values ──────────────────────────────────────

    private sealed class ColStats
    {
        /// <summary>
        /// Count of trimmed non-blank cells. It is the denominator of most rates below, and when it
        /// is zero those rates return 0 instead of dividing.
        /// </summary>
        public int NonEmpty;
        public int DateParse;          // date-shaped cells
        public int IsoDate;            // yyyy-MM-dd
        public int SlashDate;          // X/Y/Z
        /// <summary>
        /// Largest first number seen in any slash date; DetectDateFormat reads a value above 12
        /// here as proof that the day comes first.
        /// </summary>
        public int SlashMaxFirst;
        /// <summary>
        /// Largest middle number of any slash date; above 12 it can only be a day, which settles
        /// month-first and suppresses the ambiguity note.
        /// </summary>
        public int SlashMaxSecond;
        public int Money;              // decimal-parseable after $, commas, parens
        public int MoneyWithDecimals;  // has a . in it (so ints like years don't count as amounts)
        /// <summary>
        /// Counts money cells below zero, including parenthesised ones such as (12.50).
        /// </summary>
        public int Negative;
        public int HasLetter;          // cells containing any letter
        /// <summary>
        /// Sum of trimmed cell lengths; AvgLen divides it by NonEmpty to rank leftover text
        /// columns.
        /// </summary>
        public int LenSum;
        /// <summary>
        /// Cells that start with a digit and end in mi (or km for the next field). DetectTarget and
        /// DiagnoseMileage treat a column as a distance when these reach half of its filled cells.
        /// </summary>
        public int MiSuffix;
        public int KmSuffix;
        public int DirectionToken;     // cell is a Debit/Credit-style flag

        public double DateRate => NonEmpty == 0 ? 0 : (double)DateParse / NonEmpty;
        public double MoneyRate => NonEmpty == 0 ? 0 : (double)Money / NonEmpty;
        /// <summary>
        /// NegativeRate is a share of money-parseable cells, not of all filled cells, so text cells
        /// in the column don't dilute it.
        /// </summary>
        public double NegativeRate => Money == 0 ? 0 : (double)Negative / Money;
        public double LetterRate => NonEmpty == 0 ? 0 : (double)HasLetter / NonEmpty;
        public double AvgLen => NonEmpty == 0 ? 0 : (double)LenSum / NonEmpty;
        public double DirectionRate => NonEmpty == 0 ? 0 : (double)DirectionToken / NonEmpty;

        /// <summary>
        /// Both flags start true and only ever flip to false, so they stay true for a column with
        /// no slash dates at all; DetectDateFormat reads them only after finding that at least 90%
        /// of cells were slash dates.
        /// </summary>
        public bool SlashTwoDigitYear = true;  // every slash date used YY
        public bool SlashZeroPadded = true;    // no X/Y was single-digit
        /// <summary>
        /// Holds at most 64 values, compared case-insensitively; category detection and the mileage
        /// trip-type check read it.
        /// </summary>
        public readonly HashSet<string> Distinct = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matched against the whole trimmed, lowercased cell, so "Debit" counts but "Debit card" does
    /// not.
    /// </summary>
    private static readonly string[] DirectionTokens =
        { "debit", "credit", "dr", "cr", "d", "c", "withdrawal", "deposit", "sale",
          "payment", "purchase", "refund", "check", "ach", "atm", "transfer", "fee", "interest" };

    /// <summary>
    /// Null or entirely blank rows are skipped and don't count toward the cap. Cells past width are
    /// ignored, and a short row contributes nothing to its missing columns, so NonEmpty can differ
    /// from column to column.
    /// </summary>
    private static (ColStats[] stats, int rowsSeen) CollectStats(int width, IReadOnlyList<string[]> rows)
    {
        var stats = new ColStats[width];
        for (var i = 0; i < width; i++) stats[i] = new ColStats();
        var sample = 0;
        foreach (var row in rows)
        {
            if (row is null || row.All(string.IsNullOrWhiteSpace)) continue;
            // The cap check comes after the blank-row skip, so blank rows never use up the sample
            // and at most 400 non-blank rows are tallied.
            if (sample >= SampleRowCap) break;
            sample++;
            for (var c = 0; c < width && c < row.Length; c++)
                Accumulate(stats[c], row[c]);
        }
        return (stats, sample);
    }

    /// <summary>
    /// One cell can count toward several shapes at once. For example, 12 counts only as money,
    /// while "12.4 mi" counts as lettered and mile-suffixed but not as money.
    /// </summary>
    private static void Accumulate(ColStats s, string? raw)
    {
        var v = raw?.Trim() ?? "";
        if (v.Length == 0) return;
        s.NonEmpty++;
        s.LenSum += v.Length;
        // This bounds memory per column; once 64 values are held, new ones are dropped, so the
        // count cannot tell 64 distinct values from thousands.
        if (s.Distinct.Count < 64) s.Distinct.Add(v);
        if (v.Any(char.IsLetter)) s.HasLetter++;

        // date shapes BEFORE money: yyyy-MM-dd must not parse as a number, and X/Y/YY
        // slash dates are unambiguous vs plain numbers.
        if (Regex.IsMatch(v, @"^\d{4}-\d{2}-\d{2}"))
        {
            // The ISO pattern is anchored only at the start, so a value with a time after the date
            // still counts as an ISO date.
            s.IsoDate++; s.DateParse++;
        }
        else
        {
            // A slash date needs one- or two-digit parts and a two- or four-digit year, anchored
            // at both ends; a three-digit year or trailing text fails the match.
            var m = Regex.Match(v, @"^(\d{1,2})/(\d{1,2})/(\d{2}|\d{4})$");
            if (m.Success)
            {
                s.SlashDate++; s.DateParse++;
                // Each part is at most two digits, so int.Parse cannot overflow here.
                var a = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                var b = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                s.SlashMaxFirst = Math.Max(s.SlashMaxFirst, a);
                s.SlashMaxSecond = Math.Max(s.SlashMaxSecond, b);
                // One four-digit year anywhere clears the two-digit flag, so a column mixing both
                // year lengths is treated as four-digit.
                if (m.Groups[3].Value.Length == 4) s.SlashTwoDigitYear = false;
                // A single unpadded part in either position clears the padding flag for the whole
                // column.
                if (m.Groups[1].Value.Length == 1 || m.Groups[2].Value.Length == 1) s.SlashZeroPadded = false;
            }
            else if (v.Any(char.IsLetter) && DateTime.TryParse(v, CultureInfo.InvariantCulture,
                         DateTimeStyles.None, out _))
            {
                // Only cells containing a letter reach DateTime.TryParse, so a bare number never
                // counts as a date through this branch.
                s.DateParse++;   // 15-Jan-2026, "Jan 2026"
            }
        }

        // money shapes — $, commas, (1,234.56), varied signs. Month names must not
        // parse (invariant decimal parsers choke on letters, so safe). Slash-shaped
        // text is never money.
        var cleaned = v.Replace("$", "").Replace(",", "").Replace("(", "-").Replace(")", "").Trim();
        // Example: "$1,234.56" cleans to 1234.56 and counts as money with decimals; "(45.00)"
        // becomes -45.00 and also counts as negative.
        if (decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) && !cleaned.Contains('/'))
        {
            s.Money++;
            if (d < 0) s.Negative++;
            // The test runs on the cleaned text, so a value written 1,000 counts as money without
            // decimals.
            if (cleaned.Contains('.')) s.MoneyWithDecimals++;
        }

        var low = v.ToLowerInvariant();
        // v is non-empty here, so low[0] exists. Suffixes count only on cells that start with a
        // digit, so a word that happens to end in mi or km is not read as a distance.
        if (char.IsDigit(low[0]))
        {
            // The second test already covers the first, so both 12mi and 12 mi count.
            if (low.EndsWith(" mi") || low.EndsWith("mi")) s.MiSuffix++;
            if (low.EndsWith(" km") || low.EndsWith("km")) s.KmSuffix++;
        }
        if (DirectionTokens.Contains(low)) s.DirectionToken++;
    }

    // ── headerless detection ──────────────────────────────────────────────

    private static bool LooksLikeDataRow(string[] headers)
    {
        // A header row is mostly words; "row 0" data reads as a date or a number.
        var dataLike = 0;
        var filled = 0;
        foreach (var h in headers)
        {
            var t = h?.Trim() ?? "";
            if (t.Length == 0) continue;
            filled++;
            // A fresh ColStats per cell reuses Accumulate's shape rules to judge a single value.
            var s = new ColStats();
            Accumulate(s, t);
            // A number counts as data only when it has no letters, while a date counts even when
            // it contains a month name.
            if (s.DateParse > 0 || (s.Money > 0 && !t.Any(char.IsLetter)))
                dataLike++;
        }
        // Half or more of the filled cells must look like data: 2 of 4 qualifies (4 >= 4) but 1 of
        // 3 does not (2 < 3). A header line with no filled cells is never called data.
        return filled > 0 && dataLike * 2 >= filled;
    }

    // ── target detection ──────────────────────────────────────────────────

    private static string DetectTarget(string[] headers, ColStats[] stats, bool headerless, out string? note)
    {
        note = null;
        // Headerless files stay transactions, since nearly every rule below reads header names.
        if (headerless) return "transactions";
        var norm = headers.Select(Norm).ToArray();
        // Distance comes from a header name or from a column whose filled cells are at least half
        // mi- or km-suffixed; trip columns come only from names. Targets are tried in a fixed
        // order (mileage, equity, holdings, balances), and a file that fits several takes the
        // first.
        bool hasMiles = norm.Any(h => h.Contains("mile") || h == "miles" || h.Contains("distance") || h.Contains("odometer"))
                        || stats.Any(s => s.NonEmpty > 0 && (s.MiSuffix * 2 >= s.NonEmpty || s.KmSuffix * 2 >= s.NonEmpty));
        bool hasTripCols = norm.Any(h => h.Contains("purpose") || h.Contains("trip") || h == "from" || h == "to"
                                         || h.Contains("start") || h.Contains("stop") || h.Contains("end"));
        if (hasMiles && hasTripCols)
        {
            note = "The columns look like a mileage log (distance plus trip details), so we set the target to Mileage trips. Switch it back to Transactions if that's wrong.";
            return "mileage";
        }
        // The ticker test needs an exact normalised name, unlike most of the Contains checks
        // around it.
        bool hasTicker = norm.Any(h => h is "ticker" or "symbol" or "stock symbol");
        bool hasEquity = norm.Any(h => h.Contains("vest") || h.Contains("grant") || h.Contains("strike") || h.Contains("award") || h.Contains("fmv"));
        // Equity is tested before holdings, so a ticker file with any grant, vest, strike, award
        // or FMV header becomes equity even when it also has quantity and value columns.
        if (hasTicker && hasEquity)
        {
            note = "The columns look like equity compensation (ticker plus grant/vest details), so we set the target to Equity grants / vesting.";
            return "equity";
        }
        bool hasQty = norm.Any(h => h.Contains("quantity") || h == "qty" || h.Contains("shares") || h.Contains("units"));
        bool hasValue = norm.Any(h => h.Contains("market value") || h.Contains("current value")
                                       || h.Contains("last price") || h == "price"
                                       || h.Contains("cost basis") || h.Contains("asset class"));
        if (hasTicker && hasQty && hasValue)
        {
            note = "The columns look like brokerage or retirement holdings (symbol, quantity, and value), so we set the target to Holdings / positions.";
            return "holdings";
        }
        bool hasBalanceCol = norm.Any(h => h.Contains("balance") || h == "bal" || h.Contains("bal."));
        bool hasMoneyCol = norm.Any(h => h.Contains("payee") || h.Contains("merchant") || h.Contains("description")
                                         || h.Contains("memo") || h == "amount" || h.Contains("amount"));
        bool hasDate = norm.Any(h => h.Contains("date") || h.Contains("as of"));
        // Balances need a balance-named column and a date-named column, and none of the payee,
        // merchant, description, memo or amount names; any one of those keeps the file as
        // transactions.
        if (hasBalanceCol && hasDate && !hasMoneyCol)
        {
            note = "This looks like balance snapshots (dates plus a balance, no payee or amount columns), so we set the target to Account balances.";
            return "balances";
        }
        return "transactions";
    }

    // ── target diagnosers ─────────────────────────────────────────────────

    private static ColumnDiagnosis[] DiagnoseTransactions(string[] headers, ColStats[] stats, int rowsSeen, bool headerless, bool balancesTarget, List<string> notes)
    {
        // fields, conf and why are parallel per-column arrays; a null field means the column is
        // still open to later rules.
        var fields = new string?[headers.Length];
        var conf = new DiagnosisConfidence[headers.Length];
        var why = new string?[headers.Length];
        // Headerless files get empty names here, so only the content-based rules can fire for
        // them.
        var norm = headers.Select(h => headerless ? "" : Norm(h)).ToArray();

        void Set(int i, string f, DiagnosisConfidence c, string reason)
        {
            if (fields[i] is not null) return;  // first proposal wins within a pass
            fields[i] = f; conf[i] = c; why[i] = reason;
        }

        // dates: "transaction" beats a secondary posting/settlement date column
        var dateCands = Enumerable.Range(0, headers.Length)
            .Where(i => norm[i].Contains("date") || norm[i] == "posted" || norm[i] == "posting"
                        || (stats[i].NonEmpty > 0 && stats[i].DateRate >= 0.8))
            .ToList();
        var dateIdx = -1;
        if (dateCands.Count > 0)
        {
            // The date column is the first candidate whose name contains trans, otherwise the
            // first candidate in column order.
            dateIdx = dateCands.FirstOrDefault(i => norm[i].Contains("trans"), dateCands[0]);
            foreach (var i in dateCands.Where(i => i != dateIdx))
            {
                // Other candidates are ignored only when they are mostly dates or named date. One
                // picked up only through the name posted or posting, with few parseable values,
                // stays open for later rules.
                if (stats[i].DateRate >= 0.8 || norm[i].Contains("date"))
                    Set(i, Ignore, DiagnosisConfidence.High,
                        $"Also a date, but the {Label(headers, dateIdx, headerless)} column is the one that matters — this one is usually the bank's posting/settlement date.");
            }
            var s0 = stats[dateIdx];
            var named = norm[dateIdx].Contains("date");
            var mostlyParses = s0.DateRate >= 0.8;
            // Confidence is High only when the name says date and at least 80% of filled cells
            // parse; either alone gives Medium. Example: a column named Posted where 45 of 50
            // cells parse gets Medium with the "45 of 50" reason.
            Set(dateIdx, "Date",
                named && mostlyParses ? DiagnosisConfidence.High : DiagnosisConfidence.Medium,
                mostlyParses
                    ? (s0.DateParse == s0.NonEmpty ? "Every value here reads as a date." : $"{s0.DateParse} of {s0.NonEmpty} values read as dates — the stragglers will land in \"couldn't read\" on the preview.")
                    : "The column name says date" + (s0.NonEmpty == 0 ? " (no rows to double-check against)" : ", though some values didn't parse — check the date format below") + ".");
            // The note needs the chosen column plus at least one ignored sibling, and it is never
            // added for headerless files.
            if (dateCands.Count(i => fields[i] == Ignore || i == dateIdx) >= 2 && !headerless)
            {
                var extra = dateCands.Where(i => i != dateIdx).Select(i => Label(headers, i, headerless));
                notes.Add($"Two date-like columns — we used {Label(headers, dateIdx, headerless)} and set {string.Join(", ", extra)} to (ignore). Banks usually export both the day you spent and the day it posted; the first is the one to keep.");
            }
        }

        // money: numeric-heavy columns (not a date column)
        var amountCands = new List<int>();
        // Only columns that no date rule claimed are considered. At least 80% of their filled
        // cells must parse as money, and fewer than half may read as dates.
        for (var i = 0; i < headers.Length; i++)
        {
            if (fields[i] is not null) continue;
            var s = stats[i];
            if (s.NonEmpty > 0 && s.MoneyRate >= 0.8 && s.DateRate < 0.5)
                amountCands.Add(i);
        }
        var directionNoteFired = false;

        // The balance-named candidate is looked up once, and the two branches below use it in
        // opposite ways.
        var balanceIdx = amountCands.FirstOrDefault(i =>
            norm[i].Contains("balance") || norm[i] == "bal" || norm[i].Contains("bal."), -1);
        if (balancesTarget)
        {
            // balance snapshots: the number in the column IS the balance
            var amountIdx = balanceIdx >= 0 ? balanceIdx
                        : (amountCands.Count > 0 ? amountCands[0] : -1);
            if (amountIdx >= 0)
            {
                // In balances mode the balance-named column wins; without one, the first money
                // column in order is taken. The other money columns are ignored at Low confidence,
                // so the user can still reclaim them.
                Set(amountIdx, "Amount (signed)", DiagnosisConfidence.High,
                    "The balance itself — each row imports as a point-in-time snapshot for the account you pick.");
                foreach (var i in amountCands.Where(i => i != amountIdx))
                    Set(i, Ignore, DiagnosisConfidence.Low,
                        "Extra number column — balances only need the date and the balance.");
            }
        }
        else
        {
            // Outside balances mode a running balance is ignored and dropped from the candidates,
            // so neither the split-pair search nor the single-amount pick can choose it.
            if (balanceIdx >= 0)
            {
                // a running balance is not a transaction amount
                Set(balanceIdx, Ignore, DiagnosisConfidence.High,
                    "Looks like a running balance. BrimeMex recomputes balances from the transactions, so importing this would double-count.");
                amountCands.Remove(balanceIdx);
            }

            int outIdx, inIdx;
            bool splitReason;
            (outIdx, inIdx, splitReason) = FindSplitPair(amountCands, norm, stats, rowsSeen);
            if (outIdx >= 0 && inIdx >= 0)
            {
                Set(outIdx, "Amount (outflow)", splitReason ? DiagnosisConfidence.High : DiagnosisConfidence.Medium,
                    splitReason
                        ? "Money out — withdrawals/charges shown as positive numbers."
                        : "One of a pair of amount columns that rarely overlap — we guessed this is money OUT; flip the two if the preview signs look wrong.");
                Set(inIdx, "Amount (inflow)", splitReason ? DiagnosisConfidence.High : DiagnosisConfidence.Medium,
                    splitReason ? "Money in — deposits/payments shown as positive numbers." : "The other half of the pair — money IN.");
                // NegativeRate >= 0.5 means at least half of the money-parseable cells in the
                // inflow column are below zero.
                if (stats[inIdx].Money > 0 && stats[inIdx].NegativeRate >= 0.5)
                    notes.Add($"Heads up: the {Label(headers, inIdx, headerless)} column is mostly negative numbers, which is unusual for a money-in column. Check the in/out signs on the preview before importing.");
                amountCands.Remove(outIdx);
                amountCands.Remove(inIdx);
            }
            else if (amountCands.Count > 0)
            {
                // a single amount column: prefer one named as an amount, else the one with decimals and negatives
                var amountIdx = amountCands.FirstOrDefault(i =>
                    norm[i].Contains("amount") || norm[i] == "amt", -1);
                // Without an amount-named column, any column with a negative value outranks every
                // column without one, because the 1000 bonus exceeds the largest decimal count the
                // 400-row cap allows; ties keep column order. Example: 300 decimals and no
                // negatives scores 300, while 5 decimals plus one negative scores 1005 and wins.
                if (amountIdx < 0)
                    amountIdx = amountCands
                        .OrderByDescending(i => stats[i].MoneyWithDecimals + (stats[i].Negative > 0 ? 1000 : 0))
                        .First();
                var withName = norm[amountIdx].Contains("amount") || norm[amountIdx] == "amt";
                var s0 = stats[amountIdx];
                Set(amountIdx, "Amount (signed)",
                    withName ? DiagnosisConfidence.High : DiagnosisConfidence.Medium,
                    s0.Negative > 0
                        ? "Mixed positive and negative values — reads as a signed amount (in positive, out negative)."
                        : "Number column" + (withName ? " the header calls an amount" : "") + " — every value is positive, so check the in/out signs on the preview.");
                // The all-positive note needs at least 10 money cells and not a single negative
                // among them; smaller samples add no note.
                if (s0.Money >= 10 && s0.NegativeRate == 0.0)
                {
                    // The direction column is searched across every column, including ones already
                    // assigned, and the first match in column order is named in the note.
                    var directionCol = Array.FindIndex(stats, s =>
                        s.NonEmpty > 0 && s.DirectionRate >= 0.8);
                    // This flag sets the wording DirectionReason gives to any direction column
                    // marked in the name-rule loop.
                    directionNoteFired = directionCol >= 0;
                    notes.Add(directionCol >= 0
                        ? $"Every amount is positive, and the {Label(headers, directionCol, headerless)} column seems to say which direction each one went. BrimeMex reads the amount column only, so money in vs money out may come through wrong — if the preview's signs look flipped, map the amount to \"Amount (outflow)\" instead, or fix the signs in the file."
                        : "Every amount in this file is positive. Some card exports show purchases as positive — if the preview's in/out signs look flipped, change the amount column to \"Amount (outflow)\" and preview again.");
                }
                amountCands.Remove(amountIdx);
            }
        }

        // amount columns known only by name: empty, or too mixed to count as money above
        for (var i = 0; i < headers.Length; i++)
        {
            if (fields[i] is not null) continue;
            var n = norm[i];
            if (n.Length == 0) continue;
            // This pass catches amount-named columns that no earlier step claimed: empty ones, and
            // ones where at least half the cells are money. Columns below half money are left to
            // the text rules.
            if (stats[i].NonEmpty <= 0 || stats[i].MoneyRate >= 0.5)
            {
                if (n == "debit" || n == "withdrawal" || n.Contains("outflow") || n.Contains("money out"))
                    Set(i, "Amount (outflow)", DiagnosisConfidence.Medium, "The name says money out (too few rows to double-check against).");
                else if (n == "credit" || n == "deposit" || n.Contains("inflow") || n.Contains("money in"))
                    Set(i, "Amount (inflow)", DiagnosisConfidence.Medium, "The name says money in (too few rows to double-check against).");
                else if (n.Contains("amount") || n == "amt")
                    Set(i, "Amount (signed)", DiagnosisConfidence.Medium, "The name says amount (too few rows to double-check against).");
            }
        }

        for (var i = 0; i < headers.Length; i++)
        {
            if (fields[i] is not null) continue;
            var s = stats[i];
            var n = norm[i];
            // Direction flags are checked before names, so a column of mostly Debit/Credit values
            // is ignored even when its header would match a later rule. After that, the first
            // matching name rule claims the column.
            if (s.NonEmpty > 0 && s.DirectionRate >= 0.8)
                Set(i, Ignore, DiagnosisConfidence.High, DirectionReason());
            else if (n.Contains("payee") || n.Contains("merchant") || n.Contains("vendor") || n == "name" || n == "paid to")
                Set(i, "Payee", DiagnosisConfidence.High, "The merchant or person — the header says so.");
            else if (n.Contains("description") || n.Contains("memo") || n.Contains("narrative") || n == "details")
                Set(i, "Description", DiagnosisConfidence.High, "Bank-side memo text; used as the payee when no payee column exists.");
            else if (n.Contains("category"))
                Set(i, "Category", DiagnosisConfidence.High, "Categories from the source — kept where the names match yours.");
            else if (n == "notes" || n == "note")
                Set(i, "Notes", DiagnosisConfidence.High, "Extra text kept alongside each row.");
            else if (n.Length > 0 && (n.Contains("type") || n.Contains("status") || n.Contains("check")
                                      || n == "num" || n.Contains("card no") || n.Contains("account") || n.Contains("reference") || n == "ref"))
                Set(i, Ignore, DiagnosisConfidence.High, "Bookkeeping detail BrimeMex doesn't need — safe to leave out.");
        }

        // leftover letter-filled columns: category if the values repeat, otherwise description
        var textLeft = Enumerable.Range(0, headers.Length)
            .Where(i => fields[i] is null && stats[i].NonEmpty > 0 && stats[i].LetterRate >= 0.6 && stats[i].DateRate < 0.5)
            .ToList();
        if (textLeft.Count > 0)
        {
            // A column counts as categories when it has at most max(8, NonEmpty/5) distinct values
            // and 10 or more filled cells. For example, 100 filled cells allow up to 20 distinct
            // values. Distinct stops growing at 64, so a column that reaches that cap is not
            // counted as categories.
            var repeated = textLeft.Where(i => stats[i].Distinct.Count <= Math.Max(8, stats[i].NonEmpty / 5) && stats[i].Distinct.Count < 64 && stats[i].NonEmpty >= 10).ToList();
            // Each category column is removed from textLeft so it cannot also be picked as
            // Description or Payee.
            foreach (var i in repeated)
            {
                Set(i, "Category", DiagnosisConfidence.Medium,
                    $"A small set of repeated labels ({stats[i].Distinct.Count} distinct) — looks like categories.");
                textLeft.Remove(i);
            }
            if (textLeft.Count > 0)
            {
                // longest average length is the description; a second text column becomes payee
                var descIdx = textLeft.OrderByDescending(i => stats[i].AvgLen).First();
                // Ties keep column order. Every other leftover text column, not just one, is
                // guessed Payee at Low; for example, averages of 30 and 12 characters make the
                // first Description and the second Payee.
                Set(descIdx, "Description", DiagnosisConfidence.Medium,
                    headerless
                        ? "Free text with many different values — reads as the transaction description."
                        : "Free text with many different values — we couldn't tell more from the name, so review this one.");
                foreach (var i in textLeft.Where(i => i != descIdx))
                    Set(i, "Payee", DiagnosisConfidence.Low, "A second text column — guessed Payee; set to (ignore) if it's something else.");
            }
        }

        // Whatever no rule claimed is ignored: High confidence when the column had no filled
        // cells, Low otherwise so the user knows to look at it.
        for (var i = 0; i < headers.Length; i++)
            if (fields[i] is null)
                Set(i, Ignore, stats[i].NonEmpty == 0 ? DiagnosisConfidence.High : DiagnosisConfidence.Low,
                    stats[i].NonEmpty == 0
                        ? "Empty column."
                        : "We couldn't tell what this is — left out rather than guessed. Pick a field if you know it.");

        // Build turns the three arrays into the result in column order.
        return Build(headers, fields, conf, why);

        // DirectionReason is evaluated when called from the name-rule loop, after the amount step
        // has set directionNoteFired, so its wording matches whichever positive-amount note was
        // added.
        string DirectionReason() => directionNoteFired
            ? "A debit/credit flag — BrimeMex reads direction from the amount column instead (see the note above)."
            : "A debit/credit flag — BrimeMex reads direction from the amount column's signs, so check in vs out on the preview.";
    }

    /// <summary>
    /// Returns the outflow and inflow column indexes, or -1 for both when there is no pair; the
    /// flag reports whether the pair came from header names.
    /// </summary>
    private static (int outIdx, int inIdx, bool reason) FindSplitPair(List<int> numCands, string[] norm, ColStats[] stats, int rowsSeen)
    {
        var outIdx = numCands.FirstOrDefault(i => norm[i].Contains("debit") || norm[i].Contains("withdrawal")
                        || norm[i].Contains("outflow") || norm[i].Contains("money out") || norm[i].Contains("charge"), -1);
        // The inflow search skips the column already chosen as outflow, so one column cannot fill
        // both roles.
        var inIdx = numCands.FirstOrDefault(i => i != outIdx && (norm[i].Contains("credit") || norm[i].Contains("deposit")
                        || norm[i].Contains("inflow") || norm[i].Contains("money in")), -1);
        // With only one named half, control falls through to the unnamed test below.
        if (outIdx >= 0 && inIdx >= 0)
            return (outIdx, inIdx, true);
        // unnamed pair: two mutually-exclusive columns together covering each row once
        if (numCands.Count == 2 && rowsSeen >= 4)
        {
            var a = stats[numCands[0]]; var b = stats[numCands[1]];
            // Each column must have some filled cells but also miss some rows, as happens when
            // every row fills only one of the two.
            var bothFill = a.NonEmpty > 0 && b.NonEmpty > 0 && a.NonEmpty < rowsSeen && b.NonEmpty < rowsSeen;
            // The combined fill may exceed the row count by a tenth of it (at least 1) to allow a
            // few rows with both filled. Example: 50 rows allow 55, so 30 + 24 = 54 passes and 30
            // + 30 = 60 fails.
            var coversOnce = a.NonEmpty + b.NonEmpty <= rowsSeen + Math.Max(1, rowsSeen / 10);
            if (bothFill && coversOnce)
                return (numCands[0], numCands[1], false);   // out first (Debit Credit column order)
        }
        return (-1, -1, false);
    }

    private static ColumnDiagnosis[] DiagnoseMileage(string[] headers, ColStats[] stats, bool headerless)
    {
        var fields = new string?[headers.Length];
        var conf = new DiagnosisConfidence[headers.Length];
        var why = new string?[headers.Length];
        var norm = headers.Select(h => headerless ? "" : Norm(h)).ToArray();
        // This Set has no first-wins guard; the skip at the top of the loop and the null check in
        // the final loop keep each column from being assigned twice.
        void Set(int i, string f, DiagnosisConfidence c, string reason) { fields[i] = f; conf[i] = c; why[i] = reason; }
        for (var i = 0; i < headers.Length; i++)
        {
            var n = norm[i];
            var s = stats[i];
            if (fields[i] is not null) continue;
            // Rules run in order, so a date-named column becomes Date before any distance rule,
            // and km is tested before miles, so a header like "Distance km" maps to kilometers.
            if (n.Contains("date") || (s.NonEmpty > 0 && s.DateRate >= 0.8))
                Set(i, "Date", n.Contains("date") && s.DateRate >= 0.8 ? DiagnosisConfidence.High : DiagnosisConfidence.Medium, "The trip date.");
            else if (n.Contains("km") || (s.NonEmpty > 0 && s.KmSuffix * 2 >= s.NonEmpty))
                Set(i, "Distance (km)", DiagnosisConfidence.High, "Distance in kilometers — converted to miles on import.");
            else if (n.Contains("mile") || n.Contains("distance") || (s.NonEmpty > 0 && s.MiSuffix * 2 >= s.NonEmpty))
                Set(i, "Miles", DiagnosisConfidence.High, "The distance for each trip.");
            else if (n.Contains("purpose") || n.Contains("reason"))
                Set(i, "Purpose", DiagnosisConfidence.High, "Why the trip happened — lands in the mileage log.");
            else if (n == "start" || n == "from" || n.Contains("start") || n.Contains("origin"))
                Set(i, "Start", DiagnosisConfidence.High, "Where the trip started.");
            else if (n == "end" || n == "to" || n == "stop" || n.Contains("destination"))
                Set(i, "End", DiagnosisConfidence.High, "Where the trip ended.");
            else if (n.Contains("categor") || n.Contains("trip type") || n.Contains("type"))
            {
                // 'Business'/'Personal' trip-type column
                var tripTypeLike = s.Distinct.Count > 0 && s.Distinct.All(v =>
                    v.Contains("business", StringComparison.OrdinalIgnoreCase)
                    || v.Contains("personal", StringComparison.OrdinalIgnoreCase)
                    || v.Contains("commute", StringComparison.OrdinalIgnoreCase)
                    || v.Contains("medical", StringComparison.OrdinalIgnoreCase)
                    || v.Contains("charity", StringComparison.OrdinalIgnoreCase)
                    || v.Contains("other", StringComparison.OrdinalIgnoreCase)
                    || v.Contains("uncategorized", StringComparison.OrdinalIgnoreCase));
                // Every sampled distinct value (up to 64) must contain one of the trip-type words,
                // and an empty column fails the test. A name containing trip type or categor still
                // maps to Trip type at Medium, but a bare type column with other values is
                // ignored.
                if (tripTypeLike || n.Contains("trip type") || n.Contains("categor"))
                    Set(i, "Trip type", tripTypeLike ? DiagnosisConfidence.High : DiagnosisConfidence.Medium, "Business vs personal — only business trips import (they're the deductible ones).");
                else
                    Set(i, Ignore, DiagnosisConfidence.Medium, "A type column, but the values don't look like Business/Personal — left out so it doesn't filter your trips.");
            }
            else if (n == "notes" || n == "note" || n.Contains("memo"))
                Set(i, "Notes", DiagnosisConfidence.High, "Extra text kept with each trip.");
            else if (n.Contains("value") || n.Contains("deduction") || n.Contains("$") || n.Contains("toll")
                     || n.Contains("parking") || n.Contains("vehicle"))
                Set(i, Ignore, DiagnosisConfidence.High, "BrimeMex recomputes the deduction at the IRS rate for the trip's year, so dollar columns stay out.");
        }
        for (var i = 0; i < headers.Length; i++)
            if (fields[i] is null)
                Set(i, Ignore, DiagnosisConfidence.Low, "We couldn't tell what this is — left out rather than guessed.");
        return Build(headers, fields, conf, why);
    }

    private static ColumnDiagnosis[] DiagnoseHoldings(string[] headers, ColStats[] stats, bool headerless)
    {
        var fields = new string?[headers.Length];
        var conf = new DiagnosisConfidence[headers.Length];
        var why = new string?[headers.Length];
        // For a headerless file every name is empty, so only the date-content rule can fire and
        // everything else ends as Ignore.
        var norm = headers.Select(h => headerless ? "" : Norm(h)).ToArray();
        void Set(int i, string f, DiagnosisConfidence c, string reason)
        {
            if (fields[i] is not null) return;
            fields[i] = f; conf[i] = c; why[i] = reason;
        }
        for (var i = 0; i < headers.Length; i++)
        {
            var n = norm[i];
            var s = stats[i];
            // Rule order sets priority; for example, a header such as "Quantity as of date"
            // matches Quantity before it can reach the date rule.
            if (n is "symbol" or "ticker" or "stock symbol" || n.Contains("symbol/ticker"))
                Set(i, "Symbol", DiagnosisConfidence.High, "The ticker symbol used to group and price this position.");
            else if (n.Contains("security name") || n is "name" or "description" || n.Contains("security description"))
                Set(i, "Name", DiagnosisConfidence.High, "The fund or security name shown on the brokerage export.");
            else if (n.Contains("quantity") || n is "qty" || n.Contains("shares") || n.Contains("units"))
                Set(i, "Quantity", DiagnosisConfidence.High, "How many shares or units the account holds.");
            else if (n.Contains("last price") || n.Contains("current price") || n == "price" || n.Contains("share price"))
                Set(i, "Price", DiagnosisConfidence.High, "Per-share price; BrimeMex can use it to value every holding with this symbol.");
            else if (n.Contains("market value") || n.Contains("current value") || n == "value")
                Set(i, "Market value", DiagnosisConfidence.High, "Total position value; BrimeMex can derive a price from value divided by quantity.");
            else if (n.Contains("cost basis") || n.Contains("total cost") || n.Contains("book cost"))
                Set(i, "Cost basis", DiagnosisConfidence.High, "Total cost basis for this position.");
            else if (n.Contains("asset class") || n.Contains("security type") || n == "type" || n.Contains("investment type"))
                Set(i, "Asset class", DiagnosisConfidence.Medium, "Stock, bond, cash, or another allocation label if the export provides one.");
            else if (n.Contains("as of") || n.Contains("asof") || n.Contains("date") || (s.NonEmpty > 0 && s.DateRate >= 0.8))
                Set(i, "As of date", n.Contains("date") || n.Contains("as of") ? DiagnosisConfidence.High : DiagnosisConfidence.Medium, "The date for this positions snapshot.");
            else if (n == "notes" || n == "note" || n.Contains("memo"))
                Set(i, "Notes", DiagnosisConfidence.High, "Extra text kept with the position.");
            else if (n.Contains("cusip") || n.Contains("account") || n.Contains("currency")
                     || n.Contains("day change") || n.Contains("%"))
                Set(i, Ignore, DiagnosisConfidence.High, "Brokerage detail BrimeMex does not need for a positions snapshot.");
        }
        for (var i = 0; i < headers.Length; i++)
            if (fields[i] is null)
                Set(i, Ignore, DiagnosisConfidence.Low, "We couldn't tell what this is — left out rather than guessed.");
        return Build(headers, fields, conf, why);
    }

    private static ColumnDiagnosis[] DiagnoseEquity(string[] headers, ColStats[] stats, bool headerless)
    {
        var fields = new string?[headers.Length];
        var conf = new DiagnosisConfidence[headers.Length];
        var why = new string?[headers.Length];
        // Mapping here uses header names only and never reads stats, so a headerless file ends
        // with every column ignored.
        var norm = headers.Select(h => headerless ? "" : Norm(h)).ToArray();
        void Set(int i, string f, DiagnosisConfidence c, string reason)
        {
            if (fields[i] is not null) return;
            fields[i] = f; conf[i] = c; why[i] = reason;
        }
        for (var i = 0; i < headers.Length; i++)
        {
            var n = norm[i];
            // Order matters: grant date is tested before vest date, vested-share counts before the
            // plain shares rule, and an FMV header mentioning vest before the generic FMV rule.
            if (n is "ticker" or "symbol" or "stock symbol")
                Set(i, "Ticker", DiagnosisConfidence.High, "The stock symbol.");
            else if (n.Contains("grant date"))
                Set(i, "Grant date", DiagnosisConfidence.High, "When the award was granted.");
            else if (n.Contains("vest date") || n == "vest" || n.Contains("vesting date"))
                Set(i, "Vest date", DiagnosisConfidence.High, "When shares vest.");
            else if (n.Contains("grant type") || n.Contains("award type") || n.Contains("plan type"))
                Set(i, "Grant type", DiagnosisConfidence.High, "RSU / option / ESPP.");
            else if (n.Contains("vested shares") || n.Contains("shares vested") || (n.Contains("quantity") && n.Contains("vest")))
                Set(i, "Vested shares", DiagnosisConfidence.High, "Shares vesting on each date.");
            else if (n.Contains("withheld"))
                Set(i, "Shares withheld", DiagnosisConfidence.High, "Shares sold/withheld for taxes.");
            else if (n.Contains("total shares") || n is "shares" or "quantity" or "units")
                Set(i, "Total shares", DiagnosisConfidence.Medium, "Share count — for a grants file this is the whole award.");
            else if (n.Contains("strike") || n.Contains("exercise price"))
                Set(i, "Strike price", DiagnosisConfidence.High, "Option strike price.");
            else if (n.Contains("fmv") && n.Contains("vest"))
                Set(i, "FMV at vest", DiagnosisConfidence.High, "Share value on the vest date.");
            else if (n.Contains("fmv") || n.Contains("fair market"))
                Set(i, "FMV at grant", DiagnosisConfidence.Medium, "Share value at grant.");
            else if (n.Contains("employer") || n.Contains("company"))
                Set(i, "Employer", DiagnosisConfidence.High, "Which employer the award came from.");
            else if (n.Contains("award") && (n.Contains("id") || n.Contains("code") || n.Contains("number")))
                Set(i, "Award code", DiagnosisConfidence.High, "The broker's award identifier.");
        }
        for (var i = 0; i < headers.Length; i++)
            if (fields[i] is null)
                Set(i, Ignore, DiagnosisConfidence.Low, "Not one of the grant/vest fields BrimeMex tracks — left out.");
        return Build(headers, fields, conf, why);
    }

    // ── format detection ──────────────────────────────────────────────────

    private static (string format, string? note) DetectDateFormat(int dateIdx, IReadOnlyList<string[]> rows)
    {
        // Without a date column there is nothing to inspect.
        if (dateIdx < 0) return ("auto", null);
        // The date column is rescanned from the raw rows instead of reusing CollectStats, and up
        // to 400 non-blank cells of that column are accumulated.
        var s = new ColStats();
        var seen = 0;
        foreach (var row in rows)
        {
            if (row is null || dateIdx >= row.Length || string.IsNullOrWhiteSpace(row[dateIdx])) continue;
            if (++seen > SampleRowCap) break;
            Accumulate(s, row[dateIdx]);
        }
        if (s.NonEmpty == 0) return ("auto", null);
        // The threshold is nine in ten: 90 ISO values out of 100 gives 900 >= 900 and selects
        // yyyy-MM-dd.
        if (s.IsoDate * 10 >= s.NonEmpty * 9)
            return ("yyyy-MM-dd", null);
        if (s.SlashDate * 10 >= s.NonEmpty * 9)
        {
            // Numbers over 12 in both positions mean neither order fits every value.
            if (s.SlashMaxFirst > 12 && s.SlashMaxSecond > 12)
                return ("auto", "We couldn't read a consistent day/month order from the date column (values over 12 appear on both sides of the slash) — pick the date format yourself and watch the \"couldn't read\" count on the preview.");
            // Only the first position exceeding 12 proves the day comes first.
            if (s.SlashMaxFirst > 12)
            {
                var f = s.SlashTwoDigitYear ? "dd/MM/yy" : "dd/MM/yyyy";
                var note = $"Dates like {s.SlashMaxFirst}/xx told us this file writes the day first ({(s.SlashTwoDigitYear ? "DD/MM/YY" : "DD/MM/YYYY")}).";
                if (!s.SlashZeroPadded) note += " Some dates here drop leading zeros, which that format can't always read — double-check the day/month order and the \"couldn't read\" count on the preview.";
                return (f, note);
            }
            // Month-first with a two-digit year is chosen only when every part was zero-padded;
            // otherwise the format stays auto with no note.
            if (s.SlashTwoDigitYear)
                return s.SlashZeroPadded ? ("MM/dd/yy", null) : ("auto", null);
            // With four-digit years the padded or unpadded US pattern is chosen. The ambiguity
            // note is added only when no middle number exceeded 12, since a middle value above 12
            // can only be a day.
            var f2 = s.SlashZeroPadded ? "MM/dd/yyyy" : "M/d/yyyy";
            return s.SlashMaxSecond <= 12
                ? (f2, "Every date here could be read either US-style (MM/DD) or day-first (DD/MM) — we assumed US. If this export came from a bank that writes the day first, switch the date format to DD/MM/YYYY before previewing.")
                : (f2, null);
        }
        // Columns where fewer than 90% of cells are ISO or slash dates, such as month-name dates,
        // stay on auto.
        return ("auto", null);
    }

    // ── helpers ───────────────────────────────────────────────────────────

    private static string Norm(string? h) => (h ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Quotes the trimmed header when there is one. Headerless files and blank headers fall back to
    /// a 1-based column number, and a negative index reads as "first date".
    /// </summary>
    private static string Label(string[] headers, int idx, bool headerless)
        => idx < 0 ? "first date" : (!headerless && idx < headers.Length && !string.IsNullOrEmpty(headers[idx]?.Trim())
            ? "\"" + headers[idx]!.Trim() + "\"" : "column " + (idx + 1));

    /// <summary>
    /// Null header text becomes empty, and a column with no field or reason gets the ignore
    /// sentinel and an empty reason.
    /// </summary>
    private static ColumnDiagnosis[] Build(string[] headers, string?[] fields, DiagnosisConfidence[] conf, string?[] why)
    {
        var cols = new ColumnDiagnosis[headers.Length];
        for (var i = 0; i < headers.Length; i++)
            cols[i] = new ColumnDiagnosis(headers[i] ?? "", fields[i] ?? Ignore, conf[i], why[i] ?? "");
        return cols;
    }
}
