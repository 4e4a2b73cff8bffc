/*
 * Writes quarterly retirement-plan balances into a CSV data file and reads performance-summary CSV
 * exports from the data folder's imports subfolder. Save401kQuarter runs its read-modify-write
 * inside WithDataWriteLock: the file is created if missing, read in full, edited in memory and
 * written back in one step. LoadMerrillPerformance scans each ExportData*.csv and keeps only files
 * whose first ten lines mention a cumulative time weighted return. From each kept file it pulls an
 * account label, a total dollar change and a per-period table. Both CSV splitters treat quotes as
 * toggles rather than escapes, so fields keep embedded commas but lose their quote characters.
 */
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
        return WithDataWriteLock(() =>
        {
            EnsureCsv(fileName, K401HistoryHeader);
            var lines = ReadDataLines(fileName).ToList();

            // The invariant yyyy-MM-dd key keeps the prefix match below independent of the current
            // culture, so a saved quarter is found again on any machine.
            var qKey = quarter.QuarterEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The plan total is derived rather than taken from the quarter: a vested 1000.00 plus
            // a loan of 250.00 writes 1250.00 in the fourth column.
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
                // The trailing comma stops the key from matching a longer first field. Only the
                // first matching row is replaced, so any later duplicates stay in the file.
                if (line.StartsWith(qKey + ",", StringComparison.Ordinal)) { existing = i; break; }
            }

            if (existing >= 0)
            {
                // Replacing in place keeps the row's position and leaves every other line,
                // comments included, unchanged.
                lines[existing] = newLine;
                WriteDataLines(fileName, lines);
                return K401QuarterSaveOutcome.Replaced;
            }
            lines.Add(newLine);
            WriteDataLines(fileName, lines);
            return K401QuarterSaveOutcome.Added;
        });
    }

    /// <summary>
    /// Splits on commas outside quotes, trims each field and drops every quote character, so a
    /// doubled quote inside a field vanishes instead of yielding one quote. An empty line gives a
    /// single empty field.
    /// </summary>
    private static string[] ParseCsvLine(string line)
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

    public List<MerrillAccountPerformance> LoadMerrillPerformance()
    {
        var result = new List<MerrillAccountPerformance>();
        var folder = Path.Combine(_dataFolder, "imports");
        // A missing imports folder yields an empty list rather than an error.
        if (!Directory.Exists(folder)) return result;

        // Find all files matching ExportData*.csv
        var files = Directory.GetFiles(folder, "ExportData*.csv");

        foreach (var file in files)
        {
            var lines = File.ReadAllLines(file);
            // Files under ten lines are skipped before the marker check, which looks only at the
            // first ten lines.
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
                // The loop stops one line short of the end so that lines[i + 1], the values row
                // under the marker, always exists. Column 0 becomes the return label and column 2
                // the dollar change.
                if (lines[i].Contains("Cumulative time weighted return", StringComparison.OrdinalIgnoreCase))
                {
                    var vals = Split(lines[i + 1]);
                    // A values row with fewer than three fields leaves both values at their
                    // defaults.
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

            // Without a table header the file still contributes its label and total, just with no
            // rows.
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
                // Rows with fewer than six fields or an empty first field are skipped. A seventh
                // field, when present, becomes the return label.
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

        // Results are ordered by account label using the default string comparer.
        return result.OrderBy(p => p.AccountLabel).ToList();

        // Applies the same quote-toggle splitting rules as ParseCsvLine.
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

}
