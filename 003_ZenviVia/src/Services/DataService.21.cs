using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using ZenviVia.Models;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Save a quarter. If a quarter with the same QuarterEnd already exists, <b>replace</b> it;
    /// otherwise append it.
    /// </summary>
    public K401QuarterSaveOutcome Save401kQuarter(K401QuarterPoint quarter,
                                                  string fileName = "retirement-401k-history.csv")
    {
        ArgumentNullException.ThrowIfNull(quarter);
        // Read, modify and write all happen inside one lock, so concurrent saves cannot lose each
        // other's rows.
        return WithDataWriteLock(() =>
        {
            EnsureCsv(fileName, K401HistoryHeader);
            var lines = ReadDataLines(fileName).ToList();

            // The key is an invariant ISO date, and matching is an ordinal prefix test on "date,".
            // The date must therefore stay the first column in the file.
            var qKey = quarter.QuarterEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The plan total includes the loan. For example, 10000.00 vested + 2500.00 loan writes
            // 12500.00. The "0.00" format rounds every amount to two decimals.
            var totalPlan = quarter.VestedBalance + quarter.LoanOutstanding;
            var newLine = string.Join(",",
                qKey,
                quarter.VestedBalance.ToString("0.00", CultureInfo.InvariantCulture),
                quarter.LoanOutstanding.ToString("0.00", CultureInfo.InvariantCulture),
                totalPlan.ToString("0.00", CultureInfo.InvariantCulture),
                CsvEscape(quarter.Notes ?? ""));

            // find an existing quarter (skipping # comment lines and the header row)
            int existing = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("QuarterEnd", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrWhiteSpace(line)) continue;
                if (line.StartsWith(qKey + ",", StringComparison.Ordinal)) { existing = i; break; }
            }

            if (existing >= 0)
            {
                // Replacing in place keeps row order and any # comment lines. Only the first
                // matching row is replaced.
                lines[existing] = newLine;
                WriteDataLines(fileName, lines);
                return K401QuarterSaveOutcome.Replaced;
            }
            lines.Add(newLine);
            WriteDataLines(fileName, lines);
            return K401QuarterSaveOutcome.Added;
        });
    }

    private static string[] ParseCsvLine(string line)
    {
        var result = new List<string>();
        var sb = new StringBuilder();
        bool inQuotes = false;
        foreach (char c in line)
        {
            // Quote characters are dropped and only toggle the in-quotes state, so commas inside
            // quotes stay in the field and a doubled quote leaves no literal quote. Fields are
            // trimmed, and an empty line yields one empty field.
            if (c == '"') { inQuotes = !inQuotes; continue; }
            if (c == ',' && !inQuotes) { result.Add(sb.ToString().Trim()); sb.Clear(); continue; }
            sb.Append(c);
        }
        result.Add(sb.ToString().Trim());
        return result.ToArray();
    }

    public List<MerrillAccountPerformance> LoadMerrillPerformance()
    {
        var result = new List<MerrillAccountPerformance>();
        var folder = Path.Combine(_dataFolder, "imports");
        if (!Directory.Exists(folder)) return result;

        // Find all files matching ExportData*.csv
        var files = Directory.GetFiles(folder, "ExportData*.csv");

        foreach (var file in files)
        {
            var lines = File.ReadAllLines(file);
            // Files under 10 lines are skipped, and the marker phrase must appear within the first
            // 10 lines.
            if (lines.Length < 10) continue;

            // Check if it's a performance summary file
            bool isPerformance = lines.Take(10).Any(l => l.Contains("Cumulative time weighted return", StringComparison.OrdinalIgnoreCase));
            if (!isPerformance) continue;

            var perf = new MerrillAccountPerformance();
            perf.SourceFile = Path.GetFileName(file);

            // Account label from the "Selected account(s):" line
            foreach (var l in lines)
            {
                if (l.StartsWith("Selected account(s)", StringComparison.OrdinalIgnoreCase))
                {
                    var idx = l.IndexOf(':');
                    if (idx >= 0)
                    {
                        perf.AccountLabel = l.Substring(idx + 1).Trim();
                    }
                    break;
                }
            }

            // Find the total return line
            for (int i = 0; i < lines.Length - 1; i++)
            {
                if (lines[i].Contains("Cumulative time weighted return", StringComparison.OrdinalIgnoreCase))
                {
                    // The return figures come from the line right after the marker. With fewer
                    // than 3 fields the label and dollar change keep their defaults.
                    var vals = Split(lines[i + 1]);
                    if (vals.Length < 3) break;
                    perf.CumulativeReturnLabel = vals[0];
                    perf.TotalDollarChange = ParseMoney(vals[2]);
                    break;
                }
            }

            // Find the table header
            int tableIdx = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains("Period", StringComparison.OrdinalIgnoreCase) && lines[i].Contains("Opening Balance", StringComparison.OrdinalIgnoreCase))
                {
                    tableIdx = i;
                    break;
                }
            }

            // A file without a period table is still returned, with only its summary fields set.
            if (tableIdx < 0)
            {
                result.Add(perf);
                continue;
            }

            // Parse the table rows
            for (int i = tableIdx + 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) continue;
                var vals = Split(line);
                if (vals.Length < 6) continue;
                if (string.IsNullOrEmpty(vals[0])) continue;

                var row = new MerrillPerformanceRow
                {
                    Period = vals[0],
                    OpeningBalance = ParseMoney(vals[1]),
                    NetContribWithdraw = ParseMoney(vals[2]),
                    InterestDividends = ParseMoney(vals[3]),
                    AppreciationDepreciation = ParseMoney(vals[4]),
                    ClosingBalance = ParseMoney(vals[5]),
                    ReturnLabel = vals.Length > 6 ? vals[6] : ""
                };
                perf.Rows.Add(row);
            }

            result.Add(perf);
        }

        return result.OrderBy(p => p.AccountLabel).ToList();

        static string[] Split(string line)
        {
            var result = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;
            foreach (char c in line)
            {
                if (c == '"') { inQuotes = !inQuotes; continue; }
                if (c == ',' && !inQuotes) { result.Add(sb.ToString().Trim()); sb.Clear(); continue; }
                sb.Append(c);
            }
            result.Add(sb.ToString().Trim());
            return result.ToArray();
        }
    }

    public VestedRsuLedger LoadVestedRsuLedger()
    {
        static string[] Split(string line)
        {
            var result = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;
            foreach (char c in line)
            {
                if (c == '"') { inQuotes = !inQuotes; continue; }
                // Unlike the other splitters, fields are not trimmed, so the exact "BAC"
                // comparison below depends on the raw field text.
                if (c == ',' && !inQuotes) { result.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(c);
            }
            result.Add(sb.ToString());
            return result.ToArray();
        }

        var result = new VestedRsuLedger();
        var imports = Path.Combine(_dataFolder, "imports");
        if (!Directory.Exists(imports)) return result;

        var files = Directory.GetFiles(imports, "SettledActivity_*.csv", SearchOption.AllDirectories);
        if (files.Length == 0) return result;

        var lots = new List<VestedRsuLot>();
        var sales = new List<RsuSaleEvent>();
        var cashEvents = new List<(DateTime GrantDate, DateTime VestDate, decimal Cash)>();
        var seenLotKeys = new HashSet<string>();
        var seenCashKeys = new HashSet<string>();

        // RSU vests (security proceeds) reference "GRANT DATE ... LAPSE DATE ... CB ..."
        var grantRegex = new System.Text.RegularExpressions.Regex(@"GRANT DATE (\d{2}/\d{2}/\d{4}).*?LAPSE DATE (\d{2}/\d{2}/\d{4}).*?CB (\d+\.\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // RSU cash dividends reference "GRANT DATE ... LAPSE DATE ..." without "CB"
        var cashRegex = new System.Text.RegularExpressions.Regex(@"GRANT DATE (\d{2}/\d{2}/\d{4}).*?LAPSE DATE (\d{2}/\d{2}/\d{4})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        foreach (var file in files)
        {
            var lines = File.ReadAllLines(file);
            if (lines.Length < 2) continue;

            // Starts at 1 to skip the header row. Rows need 13 fields because the cash amount is
            // index 12.
            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) continue;
                var vals = Split(line);
                if (vals.Length < 13) continue;
                if (!DateTime.TryParse(vals[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var activityDate)) continue;

                var name = vals[5];
                var typeFromStatement = vals[6];
                var transType = vals[7];
                var description = vals[8];
                // An unparsable quantity becomes 0, which fails both the qty > 0 vest test and the
                // qty < 0 sale test.
                if (!decimal.TryParse(vals[10], NumberStyles.Any, CultureInfo.InvariantCulture, out var qty)) qty = 0m;
                if (!decimal.TryParse(vals[11].Replace("$", "").Replace(",", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var price)) price = 0m;
                var cash = ParseMoney(vals[12]);

                bool isRsu = name.Contains("5F6");
                bool isBofaOwner = vals[9] == "BAC";

                // Vest: positive quantity, SecurityTransactions, description matches
                if (isBofaOwner && qty > 0 && isRsu && typeFromStatement.Equals("SecurityTransactions", StringComparison.OrdinalIgnoreCase)
                    && description.Contains("RSU ACTIVITY", StringComparison.OrdinalIgnoreCase) && description.Contains("SHARES", StringComparison.OrdinalIgnoreCase))
                {
                    var m = grantRegex.Match(description);
                    if (!m.Success) continue;
                    var grantDate = DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    var vestDate = DateTime.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    var cost = decimal.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);

                    // Files are found recursively, so the same vest can appear in overlapping
                    // exports and this key counts it once. Two vests with identical dates,
                    // quantity and cost also collapse into one lot.
                    var key = $"{vestDate:yyyyMMdd}|{grantDate:yyyyMMdd}|{qty}|{cost}";
                    if (!seenLotKeys.Add(key)) continue;

                    // The (int) cast truncates any fractional quantity toward zero.
                    lots.Add(new VestedRsuLot
                    {
                        VestDate = vestDate,
                        GrantDate = grantDate,
                        GrantCode = GrantCodeForYear(grantDate.Year),
                        Quantity = (int)qty,
                        CostBasisPerShare = cost
                    });
                    continue;
                }

                // RSU cash dividend: description mentions "RSU ACTIVITY" + CASH, statement type = "Other"
                if (isRsu && typeFromStatement.Equals("Other", StringComparison.OrdinalIgnoreCase)
                    && description.Contains("RSU ACTIVITY", StringComparison.OrdinalIgnoreCase)
                    && description.Contains("CASH", StringComparison.OrdinalIgnoreCase)
                    && cash > 0)
                {
                    var m = cashRegex.Match(description);
                    if (!m.Success) continue;
                    var grantDate = DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    var vestDate = DateTime.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);

                    // Same dedupe idea for dividends: one entry per grant date, vest date and
                    // amount.
                    var key = $"{grantDate:yyyyMMdd}|{vestDate:yyyyMMdd}|{cash}";
                    if (!seenCashKeys.Add(key)) continue;
                    cashEvents.Add((grantDate, vestDate, cash));
                    continue;
                }

                // Sale: negative quantity, SecurityTransactions, trans type "Sale" on the 83Z sale code
                if (isBofaOwner && qty < 0 && name.Contains("83Z")
                    && typeFromStatement.Equals("SecurityTransactions", StringComparison.OrdinalIgnoreCase)
                    && transType.StartsWith("Sale", StringComparison.OrdinalIgnoreCase))
                {
                    var gainKey = $"{activityDate:yyyyMMdd}|{(int)Math.Abs(qty)}|{price}";
                    // Sales are deduped by date, share count and price. Proceeds are not part of
                    // the key.
                    if (!sales.Any(s => $"{s.SaleDate:yyyyMMdd}|{s.Quantity}|{s.PricePerShare}" == gainKey))
                    {
                        sales.Add(new RsuSaleEvent
                        {
                            SaleDate = activityDate,
                            Quantity = (int)Math.Abs(qty),
                            PricePerShare = price,
                            Proceeds = cash
                        });
                    }
                    continue;
                }
            }
        }

        // Attach any RSU cash dividend to the lot it belongs to (matched by grant + vest date)
        foreach (var cash in cashEvents)
        {
            // A dividend goes to the first lot in file order with the same grant and vest dates. A
            // dividend with no matching lot is dropped.
            var lot = lots.FirstOrDefault(v => v.GrantDate == cash.GrantDate && v.VestDate == cash.VestDate);
            if (lot != null) lot.CashDividend += cash.Cash;
        }

        // The FIFO loop below relies on this order: oldest vest first, ties broken by grant date,
        // matched against sales sorted by date.
        lots = lots.OrderBy(v => v.VestDate).ThenBy(v => v.GrantDate).ToList();
        sales = sales.OrderBy(s => s.SaleDate).ToList();

        // FIFO simulation: match sale tranches onto the oldest unsold lot
        var saleQueue = new Queue<(DateTime SaleDate, decimal UnitPrice, decimal Proceeds, int Remaining, decimal RemainingOriginalProceeds)>();
        foreach (var s in sales)
        {
            saleQueue.Enqueue((s.SaleDate, s.PricePerShare, s.Proceeds, s.Quantity, s.Proceeds));
        }

        // With no sales, Remaining is 0 and the queue is empty, so the loop marks every lot Held.
        var current = saleQueue.Count > 0
            ? saleQueue.Dequeue()
            : (SaleDate: (DateTime?)null, UnitPrice: 0m, Proceeds: 0m, Remaining: 0, RemainingOriginalProceeds: 0m);
        for (int i = 0; i < lots.Count; i++)
        {
            var lot = lots[i];
            // A new sale is taken only once the current one is used up. Since a partial sale
            // zeroes the tranche, each lot draws from one sale only.
            if (current.Remaining <= 0)
            {
                if (saleQueue.Count > 0)
                {
                    current = saleQueue.Dequeue();
                }
                else
                {
                    lot.Disposition = "Held";
                    continue;
                }
            }

            int alloc = Math.Min(lot.Quantity, current.Remaining);

            if (alloc == lot.Quantity)
            {
                // fully sold
                lot.Disposition = "Sold";
                lot.SoldDate = current.SaleDate;
                lot.SoldPricePerShare = current.UnitPrice;
                // Each lot takes its share of what is left of the sale's proceeds, not price times
                // quantity. For example, 100 shares sold for 5000.00 give a 40-share lot 5000.00 *
                // 40 / 100 = 2000.00. That leaves 60 shares and 3000.00, so a following 60-share
                // lot gets exactly 3000.00 and the parts add up to the sale total.
                decimal proceeds = current.RemainingOriginalProceeds * (decimal)alloc / current.Remaining;
                lot.SoldProceeds = proceeds;
                lot.RealizedGainLoss = proceeds - (lot.Quantity * lot.CostBasisPerShare);
                current = (current.SaleDate, current.UnitPrice, current.Proceeds, current.Remaining - alloc, current.RemainingOriginalProceeds - proceeds);
            }
            else
            {
                // partial sale of this lot (rare)
                lot.Disposition = "Partially sold";
                lot.SoldDate = current.SaleDate;
                lot.SoldPricePerShare = current.UnitPrice;
                decimal proceeds = current.RemainingOriginalProceeds * (decimal)alloc / current.Remaining;
                lot.SoldProceeds = proceeds;
                lot.RealizedGainLoss = proceeds - (alloc * lot.CostBasisPerShare);
                current = (current.SaleDate, current.UnitPrice, current.Proceeds, 0, 0m);
            }
        }

        result.Lots = lots;
        result.Sales = sales;
        result.TotalHeldShares = lots.Where(l => l.Disposition == "Held").Sum(l => l.Quantity);
        result.TotalSoldShares = lots.Where(l => l.Disposition == "Sold" || l.Disposition == "Partially sold").Sum(l => l.Quantity);
        result.TotalRealizedProceeds = lots.Sum(l => l.SoldProceeds ?? 0m);
        result.TotalRealizedGainLoss = lots.Sum(l => l.RealizedGainLoss ?? 0m);
        result.TotalCashDividends = lots.Sum(l => l.CashDividend);

        return result;
    }

    /// <summary>
    /// Two-digit year plus suffix, e.g. 2019 gives "19BSS" and 2005 gives "05BSS".
    /// </summary>
    private static string GrantCodeForYear(int year) => $"{year % 100:00}BSS";

    private string? FirstImportMatching(string pattern)
    {
        var folder = Path.Combine(_dataFolder, "imports");
        if (!Directory.Exists(folder)) return null;
        // Sorting makes the pick independent of directory enumeration order. The result is a
        // relative path under imports using a forward slash.
        var file = Directory.GetFiles(folder, pattern).OrderBy(f => f).FirstOrDefault();
        return file is null ? null : "imports/" + Path.GetFileName(file);
    }
}
