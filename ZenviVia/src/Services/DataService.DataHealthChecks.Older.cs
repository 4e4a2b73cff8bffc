/*
 * Reports on the data folder's health and sanity, and moves dates in copied demo files so they
 * line up with a target day. GetDataHealth gathers folder size, encryption state, record counts
 * and duplicate counts. GetDataSanityCheck runs separate checks, each adding flags to one report.
 * AlignLoadedDemoChronology finds the latest anchor date across the copied demo files, then shifts
 * the date columns of CSV files and the invoices.json properties by one day offset.
 * ShiftDemoCsvDates and ShiftDemoInvoiceDates do that work through TryShiftDemoDate and
 * TryReadDemoDate. Both report methods return an empty report for partner-scoped requests, and
 * each section catches its own exceptions so one bad file leaves the rest of the report intact.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CsvHelper.Configuration;

namespace ZenviVia.Services;

public partial class DataService
{
    public DataHealthReport GetDataHealth()
    {
        // For a partner-scoped request the folder path is left empty and the report comes back
        // with no other field filled.
        var report = new DataHealthReport { DataFolder = IsRequestScopedToPartner ? "" : _dataFolder };
        if (IsRequestScopedToPartner) return report;
        try
        {
            // Only top-level files are counted, and a missing folder gives zero counts instead of
            // an error.
            var files = Directory.Exists(_dataFolder) ? Directory.GetFiles(_dataFolder, "*", SearchOption.TopDirectoryOnly) : Array.Empty<string>();
            report.FileCount = files.Length;
            var latest = DateTime.MinValue; long bytes = 0;
            // Sums sizes and keeps the newest write time, for example files of 100 and 250 bytes
            // give TotalBytes 350.
            foreach (var path in files) { var fi = new FileInfo(path); bytes += fi.Length; if (fi.LastWriteTimeUtc > latest) latest = fi.LastWriteTimeUtc; }
            report.TotalBytes = bytes;
            // DateTime.MinValue survives only when there were no files, and that case is reported
            // as null.
            report.LastSaveUtc = latest == DateTime.MinValue ? null : latest;
        }
        catch (Exception ex) { _log?.LogWarning(ex, "Data Health could not inspect the data folder"); report.FolderError = "BrimeMex couldn't inspect this folder just now."; }
        // The encryption fields are copied outside the folder try, so they are reported even when
        // folder inspection failed.
        report.EncryptionMode = EncryptionModeValue.ToString();
        report.EncryptionLocked = EncryptionLocked;
        report.EncryptionError = EncryptionError;
        // Each count has its own try, so a loader that throws leaves just that count at its
        // default.
        try { report.AccountCount = LoadAccounts().Count; } catch { }
        try { report.HoldingCount = LoadHoldings("holdings.csv").Count; } catch { }
        try
        {
            var txns = LoadLedgerTransactions();
            report.TransactionCount = txns.Count;
            // Transactions with the same day, amount, account and trimmed lower-cased payee (or
            // description when payee is empty) form one group; a group of n contributes n - 1, so
            // three identical rows add 2.
            report.DuplicateCandidates = txns
                .GroupBy(t => (t.Date.Date, t.Amount, t.AccountId, (string.IsNullOrEmpty(t.Payee) ? t.Description : t.Payee).Trim().ToLowerInvariant()))
                .Where(g => g.Count() > 1).Sum(g => g.Count() - 1);
        }
        catch { }
        try
        {
            // Blank months are ignored and months are compared case-insensitively; a month value
            // listed three times adds 2.
            report.DuplicateBusinessMonths = ReadCsv("business-monthly.csv")
                .Select(row => row.GetValueOrDefault("Month", "").Trim())
                .Where(month => !string.IsNullOrWhiteSpace(month))
                .GroupBy(month => month, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Sum(g => g.Count() - 1);
        }
        catch { }
        return report;
    }

    /// <summary>
    /// Works in two passes: it first finds the latest date in the anchor columns of the copied
    /// files, then shifts the date columns so that date lands on alignThrough. It returns the
    /// original and new latest dates, the day shift, the number of changed cells and the files that
    /// failed.
    /// </summary>
    private DemoChronologyAlignment AlignLoadedDemoChronology(IReadOnlySet<string> copiedNames, DateTime alignThrough)
    {
        var scheduleProblems = new List<string>();
        DateTime? latest = null;
        // Only files named in copiedNames are read; the anchor columns come from
        // DemoChronologyAnchorColumns, while the columns that get shifted come from
        // DemoChronologyCsvColumns.
        foreach (var (name, columns) in DemoChronologyAnchorColumns)
        {
            if (!copiedNames.Contains(name)) continue;
            try
            {
                // Dates are compared by day only, so time parts never move the anchor; values
                // TryReadDemoDate rejects are skipped.
                foreach (var row in ReadCsv(name))
                    foreach (var column in columns)
                        if (row.TryGetValue(column, out var v) && TryReadDemoDate(v, out var d, out _)
                            && (latest is null || d.Date > latest)) latest = d.Date;

            }
            catch (Exception ex)
            {
                // A file that cannot be read is recorded and the scan goes on with the next file.
                scheduleProblems.Add(name);
                _log?.LogWarning(ex, "Demo chronology could not inspect {File}", name);
            }
        }
        if (copiedNames.Contains("invoices.json"))
        {
            try
            {
                // In invoices.json only properties named CreatedAt, at any depth, count as
                // anchors.
                var invoices = JsonNode.Parse(ReadDataText("invoices.json"));
                foreach (var v in FindJsonDateValues(invoices, new HashSet<string>(new[] { "CreatedAt" }, StringComparer.OrdinalIgnoreCase)))
                    if (TryReadDemoDate(v, out var d, out _) && (latest is null || d.Date > latest))
                        latest = d.Date;
            }
            catch (Exception ex)
            {
                scheduleProblems.Add("invoices.json");
                _log?.LogWarning(ex, "Demo chronology could not inspect invoices.json");
            }
        }
        // With no readable anchor date nothing is shifted and both dates in the result are null.
        if (latest is null) return new DemoChronologyAlignment(null, null, 0, 0, scheduleProblems);

        var target = alignThrough.Date;
        // A latest date of 10 March and a target of 15 April in the same year give days = 36; a
        // negative value shifts dates backwards.
        var days = (target - latest.Value.Date).Days;
        // Counts calendar months and ignores the day, so December to February of the next year
        // gives 12 + 2 - 12 = 2.
        var monthShift = (alignThrough.Year - latest.Value.Year) * 12 + alignThrough.Month - latest.Value.Month;
        // Already aligned: nothing is rewritten and the result reports zero shift and zero cells.
        if (days == 0) return new DemoChronologyAlignment(latest.Value.Date, alignThrough.Date, 0, 0, scheduleProblems);

        var cells = 0;
        foreach (var (name, columns) in DemoChronologyCsvColumns)
        {
            if (!copiedNames.Contains(name)) continue;
            try { cells += ShiftDemoCsvDates(name, columns, days, monthShift); }
            catch (Exception ex)
            {
                // A file that already failed in the anchor pass is not listed twice.
                if (!scheduleProblems.Contains(name, StringComparer.OrdinalIgnoreCase)) scheduleProblems.Add(name);
                _log?.LogWarning(ex, "Demo chronology could not align {File}", name);
            }
        }
        if (copiedNames.Contains("invoices.json"))
        {
            // Invoice dates move by days only; no month shift is passed for JSON values.
            try { cells += ShiftDemoInvoiceDates(days); }
            catch (Exception ex)
            {
                if (!scheduleProblems.Contains("invoices.json", StringComparer.OrdinalIgnoreCase)) scheduleProblems.Add("invoices.json");
                _log?.LogWarning(ex, "Demo chronology could not align invoices.json");
            }
        }
        // latest plus days equals alignThrough.Date, so the reported end date is the target day.
        return new DemoChronologyAlignment(latest.Value.Date, latest.Value.Date.AddDays(days), days, cells, scheduleProblems);
    }

    /// <summary>
    /// Rewrites one CSV file with its date columns shifted. Leading # lines are kept, and the file
    /// is written back only when at least one cell changed. The return value is the number of
    /// changed cells.
    /// </summary>
    private int ShiftDemoCsvDates(string fileName, IReadOnlyCollection<string> dateColumns, int shiftDays, int shiftMonths)
    {
        var lines = ReadDataLines(fileName);
        int index = 0;
        while (index < lines.Length && lines[index].TrimStart().StartsWith('#')) index++;
        // A file made only of comment lines is left alone.
        if (index >= lines.Length) return 0;
        var comments = lines.Take(index).ToArray();
        // With MissingFieldFound and BadDataFound set to null, short or malformed rows are read
        // rather than thrown on; Trim strips padding around fields, so rewritten cells lose it.
        var config = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture) { HasHeaderRecord = true, MissingFieldFound = null, BadDataFound = null, TrimOptions = TrimOptions.Trim };
        using var sr = new StringReader(string.Join("\n", lines.Skip(index)));
        using var reader = new CsvHelper.CsvReader(sr, config);
        // The first record is taken as the header; an empty body returns 0 without writing.
        if (!reader.Read()) return 0;
        reader.ReadHeader();
        var headers = reader.HeaderRecord ?? Array.Empty<string>();
        if (headers.Length == 0) return 0;
        var dateSet = new HashSet<string>(dateColumns, StringComparer.OrdinalIgnoreCase);
        var rows = new List<string[]>();
        int cells = 0;
        while (reader.Read())
        {
            // Each row is sized to the header, so fields beyond the header's width are not carried
            // into the rewritten file.
            var row = new string[headers.Length];
            for (int i = 0; i < headers.Length; i++)
            {
                string value = reader.GetField(i) ?? "";
                // Header names match case-insensitively; values that do not parse as a date keep
                // their original text and are not counted.
                if (dateSet.Contains(headers[i]) && TryShiftDemoDate(value, shiftDays, shiftMonths, out var shifted)) { value = shifted; cells++; }
                row[i] = value;
            }
            rows.Add(row);
        }
        // No cell changed, so the file is not touched.
        if (cells == 0) return 0;
        var sb = new StringBuilder();
        foreach (var comment in comments) sb.AppendLine(comment);
        // The writer appends to the same StringBuilder, so header and rows follow the preserved
        // comment lines.
        using (var sw = new StringWriter(sb, System.Globalization.CultureInfo.InvariantCulture))
        {
            WriteCsvRow(sw, headers);
            foreach (var row in rows) WriteCsvRow(sw, row);
        }
        WriteDataText(fileName, sb.ToString());
        return cells;
    }

    /// <summary>
    /// Shifts the invoice date properties by shiftDays and writes the file back indented with a
    /// trailing newline, only when something changed; a document that parses to JSON null returns
    /// 0.
    /// </summary>
    private int ShiftDemoInvoiceDates(int shiftDays)
    {
        var parsed = JsonNode.Parse(ReadDataText("invoices.json"));
        if (parsed is null) return 0;
        int cells = ShiftJsonDateValues(parsed, DemoInvoiceDateProperties, shiftDays);
        if (cells > 0)
            WriteDataText("invoices.json", parsed.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine);
        return cells;
    }

    /// <summary>
    /// Walks the JSON tree lazily and yields the string values of matching property names. It
    /// recurses into every object property and array item, so matches at any depth are found;
    /// non-string values are skipped.
    /// </summary>
    private static IEnumerable<string> FindJsonDateValues(JsonNode? node, IReadOnlySet<string> propertyNames)
    {
        if (node is JsonObject obj)
            foreach (var property in obj)
            {
                if (property.Value is JsonValue value && propertyNames.Contains(property.Key)
                    && value.TryGetValue<string>(out var raw)) yield return raw;
                foreach (var nested in FindJsonDateValues(property.Value, propertyNames)) yield return nested;
            }
        else if (node is JsonArray array)
            foreach (var item in array)
                foreach (var nested in FindJsonDateValues(item, propertyNames)) yield return nested;
    }

    /// <summary>
    /// Shifts matching string date properties in place and returns how many changed. A property
    /// that was shifted is not recursed into; any other property value is searched further.
    /// </summary>
    private static int ShiftJsonDateValues(JsonNode? node, IReadOnlySet<string> propertyNames, int shiftDays)
    {
        int cells = 0;
        if (node is JsonObject obj)
            foreach (var property in obj.ToList())
            {
                if (property.Value is JsonValue value && propertyNames.Contains(property.Key)
                    && value.TryGetValue<string>(out var raw) && TryShiftDemoDate(raw, shiftDays, out var shifted))
                {
                    obj[property.Key] = shifted;
                    cells++;
                }
                else cells += ShiftJsonDateValues(property.Value, propertyNames, shiftDays);
            }
        else if (node is JsonArray array)
            foreach (var item in array) cells += ShiftJsonDateValues(item, propertyNames, shiftDays);
        return cells;
    }

    private static bool TryShiftDemoDate(string value, int shiftDays, out string shifted)
        => TryShiftDemoDate(value, shiftDays, null, out shifted);

    /// <summary>
    /// Shifts one date string and writes it back in the format it was read in. A yyyy-MM value
    /// moves by monthShift when one is given; every other value, including yyyy-MM through the
    /// days-only overload, moves by shiftDays.
    /// </summary>
    private static bool TryShiftDemoDate(string value, int shiftDays, int? monthShift, out string shifted)
    {
        // On failure shifted keeps the original text, so callers can use it unchanged.
        shifted = value;
        if (!TryReadDemoDate(value, out var parsed, out var format)) return false;
        var moved = format == "yyyy-MM" && monthShift is not null
            ? parsed.AddMonths(monthShift.Value) : parsed.AddDays(shiftDays);
        // Reusing the detected format keeps digit widths, for example a value read as M/d/yyyy is
        // written without leading zeros.
        shifted = moved.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Picks a single format family from the text and accepts the value only on an exact match. A T
    /// selects the ISO date-time forms, a slash selects a US month/day/year form, seven characters
    /// selects yyyy-MM, and anything else must be yyyy-MM-dd.
    /// </summary>
    private static bool TryReadDemoDate(string value, out DateTime parsed, out string format)
    {
        parsed = default; format = "";
        if (string.IsNullOrWhiteSpace(value)) return false;
        var firstSlash = value.IndexOf('/');
        var secondSlash = firstSlash >= 0 ? value.IndexOf('/', firstSlash + 1) : -1;
        // Widths come from the slash positions: "03/5/2024" has slashes at 2 and 4, giving MM,
        // then 4 - 2 - 1 = 1 digit, so "MM/d/yyyy".
        var usFormat = firstSlash > 0 && secondSlash > firstSlash
            ? (firstSlash == 2 ? "MM" : "M") + "/" + (secondSlash - firstSlash - 1 == 2 ? "dd" : "d") + "/yyyy"
            : "M/d/yyyy";
        var formats = value.Contains('T', StringComparison.Ordinal)
            ? new[] { "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK" }
            : value.Contains('/', StringComparison.Ordinal)
                ? new[] { usFormat }
                : value.Length == 7 ? new[] { "yyyy-MM" } : new[] { "yyyy-MM-dd" };
        foreach (var candidate in formats)
        {
            // RoundtripKind keeps a Z or offset as the value's kind, so time-zone information
            // survives reformatting with the K specifiers.
            if (DateTime.TryParseExact(value, candidate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out parsed))
                { format = candidate; return true; }
        }
        return false;
    }

    /// <summary>
    /// Scan the data files for high-confidence sanity problems and return
    /// structured flags. The Data Sanity Check tile surfaces them on the
    /// dashboard. We only flag warnings that are unambiguous — false positives
    /// here would erode trust in the dashboard.
    /// </summary>
    public DataSanityReport GetDataSanityCheck()
    {
        var report = new DataSanityReport();
        // Partner-scoped requests get an empty report.
        if (IsRequestScopedToPartner) return report;
        // Local today is the reference point for both the staleness and the future-date checks.
        var today = DateTime.Today;

        // 1. Accounts with no snapshot — anything in accounts.csv that has no
        //    account-balances.csv row is invisible to net worth math.
        try
        {
            // Closed accounts are ignored, so they are never flagged as missing or stale.
            var accounts = LoadAccounts().Where(a => !a.Closed).ToList();
            var balances = LoadAccountBalances();
            // Keeps only the newest snapshot date per account.
            var snapshotByAccount = balances.GroupBy(b => b.AccountId)
                .ToDictionary(g => g.Key, g => g.Max(b => b.AsOfDate));
            foreach (var acct in accounts)
            {
                if (!snapshotByAccount.TryGetValue(acct.AccountId, out var lastDate))
                {
                    report.Flags.Add(new DataSanityFlag
                    {
                        Severity = "warn",
                        Title = $"No balance snapshot on file for {acct.AccountName}",
                        Detail = "This account exists but has no balance ever recorded. Net worth math excludes it.",
                        FixHref = "/Accounts", FixLabel = "Add balance"
                    });
                }
                else
                {
                    // 100 days since the last snapshot gives an info flag, 200 gives a warning,
                    // and 90 or fewer gives none.
                    var daysSince = (today - lastDate).Days;
                    if (daysSince > 90)
                    {
                        var sev = daysSince > 180 ? "warn" : "info";
                        report.Flags.Add(new DataSanityFlag
                        {
                            Severity = sev,
                            Title = $"{acct.AccountName} last updated {daysSince} days ago",
                            Detail = $"Last snapshot was {lastDate:MMM d, yyyy}. Net worth and trends are using stale data for this account.",
                            FixHref = "/MonthlyClose", FixLabel = "Snapshot now"
                        });
                    }
                }
            }
        }
        catch { /* skip */ }

        // 2. Subscription with $0 post-promo — likely a data-entry gap.
        try
        {
            // The Active status matches case-insensitively here.
            foreach (var sub in LoadSubscriptions().Where(s => string.Equals(s.Status, "Active", StringComparison.OrdinalIgnoreCase)))
            {
                if (sub.PostPromoPrice == 0m)
                {
                    report.Flags.Add(new DataSanityFlag
                    {
                        Severity = "info",
                        Title = $"{sub.Merchant} subscription has $0 post-promo price",
                        Detail = "Either it's a genuinely free service (no warning needed) or the post-promo price wasn't entered. The rollover alert won't fire correctly until this is set.",
                        FixHref = "/Subscriptions", FixLabel = "Update"
                    });
                }
            }
        }
        catch { }

        // 3. Asset under $2500 — $2,500 is the de minimis safe-harbor limit.
        //    Anything below this in the asset schedule should probably be
        //    expensed entirely on Schedule C line 22 / 18, not depreciated.
        try
        {
            // Zero-cost assets are excluded by the lower bound, so only 0 < cost < 2500 is
            // flagged.
            foreach (var asset in LoadAssets().Where(a => a.Cost > 0m && a.Cost < 2500m))
            {
                report.Flags.Add(new DataSanityFlag
                {
                    Severity = "info",
                    Title = $"Asset \"{asset.Description}\" is under $2,500",
                    Detail = $"Cost {asset.Cost:C0}. Items this small generally belong on Line 22 (Supplies) or Line 18 (Office Expense), not depreciation Line 13.",
                    FixHref = "/Business#assets", FixLabel = "Review"
                });
            }
        }
        catch { }

        // 4. Mileage entry with > 1,000 miles in one trip — likely data entry slip.
        try
        {
            foreach (var row in ReadCsv("business-mileage.csv"))
            {
                var miles = ParseMoney(row.GetValueOrDefault("Miles"));
                // Exactly 1,000 miles is not flagged; only larger values are.
                if (miles > 1000m)
                {
                    var when = row.GetValueOrDefault("Date", "?");
                    report.Flags.Add(new DataSanityFlag
                    {
                        Severity = "info",
                        Title = $"Mileage entry of {miles:0.#} mi on {when}",
                        Detail = "1,000+ miles in a single trip is unusual. If this is correct (cross-country drive), no action needed; otherwise check for a typo.",
                        FixHref = "/Business", FixLabel = "Review"
                    });
                }
            }
        }
        catch { }

        // 5. Transactions dated more than 7 days into the future — almost
        //    certainly a data-entry typo.
        try
        {
            var futureCount = 0;
            DateTime latest = DateTime.MinValue;
            // Reads raw rows from transactions.csv; rows with unparseable dates are skipped and
            // all future rows are rolled into a single flag.
            foreach (var row in ReadCsv("transactions.csv"))
            {
                var raw = row.GetValueOrDefault("Date");
                if (!DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) continue;
                // A row dated seven days ahead is allowed; only later rows count, and the latest
                // of them goes in the detail text.
                if (d > today.AddDays(7))
                {
                    futureCount++;
                    if (d > latest) latest = d;
                }
            }
            if (futureCount > 0)
            {
                var item = new DataSanityFlag
                {
                    Severity = "warn",
                    Title = $"{futureCount} transaction{(futureCount == 1 ? "" : "s")} dated in the future",
                    Detail = $"Latest is {latest:yyyy-MM-dd}. Future-dated transactions are usually a data-entry typo (year off by one). Check Transactions for review.",
                    FixHref = "/Transactions", FixLabel = "Review"
                };
                report.Flags.Add(item);
            }
        }
        catch { }

        // 6. Recurring items with $0 monthly equivalent that aren't Excluded.
        //    An active recurring item at $0 doesn't show up on Cash Flow.
        try
        {
            foreach (var row in ReadCsv("recurring.csv"))
            {
                // A row with no Status counts as active; only Excluded rows are exempt.
                var status = row.GetValueOrDefault("Status", "");
                if (string.Equals(status, "Excluded", StringComparison.OrdinalIgnoreCase)) continue;
                var monthly = ParseMoney(row.GetValueOrDefault("Monthly Equivalent"));
                if (monthly != 0m) continue;
                var item = row.GetValueOrDefault("Item", "");
                // Rows without an item name are skipped, since the flag title would have nothing
                // to show.
                if (string.IsNullOrWhiteSpace(item)) continue;
                report.Flags.Add(new DataSanityFlag
                {
                    Severity = "info",
                    Title = $"Recurring item \"{item}\" has $0 monthly equivalent",
                    Detail = "An active recurring item with zero amount doesn't show on cash flow. Either set an amount or mark it Excluded.",
                    FixHref = "/CashFlow", FixLabel = "Review"
                });
            }
        }
        catch { }

        // 7. Schedule C specific: home office deduction can't be taken (loss),
        //    or net profit exceeds gross income (means expenses are negative
        //    in the wrong direction somewhere). High-confidence signals only.
        try
        {
            // The checks use the current calendar year's Schedule C figures.
            var year = today.Year;
            var sc = GetScheduleCReport(year);
            var ho = LoadHomeOffice();
            // Flags only when home office is configured, there is a loss and the recommended
            // deduction is positive.
            if (ho.IsConfigured && sc.TentativeProfit < 0 && ho.RecommendedDeduction > 0m)
            {
                report.Flags.Add(new DataSanityFlag
                {
                    Severity = "info",
                    Title = "Home office deduction can't be used this year",
                    Detail = $"Tentative profit is {sc.TentativeProfit:C0}, so Line 30 home office deduction of {ho.RecommendedDeduction:C0} won't apply. The excess can be carried over via Form 8829 — we don't track that yet, so flag it for your CPA.",
                    FixHref = "/Business#home-office", FixLabel = "Review"
                });
            }
            // The positive gross income guard stops an empty or zero-income year from producing
            // this warning.
            if (sc.GrossIncome > 0m && sc.NetProfit > sc.GrossIncome)
            {
                report.Flags.Add(new DataSanityFlag
                {
                    Severity = "warn",
                    Title = "Schedule C net profit exceeds gross income",
                    Detail = $"Net profit {sc.NetProfit:C0} > gross income {sc.GrossIncome:C0}. Usually means expenses are net-positive (more refunds than charges) — likely a categorization issue on your business accounts.",
                    FixHref = "/Business#schedule-c", FixLabel = "Review"
                });
            }
            // Fires only if some unmapped category reaches 100, yet the title counts every
            // unmapped category and the detail names the largest one.
            if (sc.Unmapped.Any(u => u.Amount >= 100m))
            {
                var biggest = sc.Unmapped.OrderByDescending(u => u.Amount).First();
                report.Flags.Add(new DataSanityFlag
                {
                    Severity = "info",
                    Title = $"{sc.Unmapped.Count} unmapped categor{(sc.Unmapped.Count == 1 ? "y" : "ies")} on Schedule C",
                    Detail = $"Biggest: {biggest.CategoryName} at {biggest.Amount:C0}. These don't flow into any Schedule C line and aren't counted on your tax return.",
                    FixHref = "/Business#schedule-c", FixLabel = "Review"
                });
            }
        }
        catch { }

        // 8. Balance transfer with $0 current balance but still flagged active.
        //    Likely paid off but the BT row wasn't closed.
        try
        {
            // Unlike the subscription check, the status match is exact and case-sensitive.
            foreach (var bt in LoadBalanceTransfers("balance-transfers.csv").Where(b => b.Status == "active"))
            {
                // A positive original amount excludes rows that never had a transfer amount
                // entered.
                if (bt.CurrentBalance == 0m && bt.Amount > 0m)
                {
                    report.Flags.Add(new DataSanityFlag
                    {
                        Severity = "info",
                        Title = $"BT on {bt.ToCardName} shows $0 balance but still active",
                        Detail = "If you've paid it off, mark it Done so it stops showing in the active list.",
                        FixHref = "/BalanceTransfers", FixLabel = "Update"
                    });
                }
            }
        }
        catch { }

        return report;
    }

}
