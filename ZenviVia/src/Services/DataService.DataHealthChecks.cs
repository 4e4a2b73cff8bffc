/*
 * Builds two diagnostic reports over the data folder, checks a key against the files actually in
 * that folder, and moves demo data dates forward or back to a target date. GetDataHealth and
 * GetDataSanityCheck each run a series of independent try blocks, so a store that fails to load
 * only leaves its own fields or flags missing. ProveDataKeyAgainstLiveFolder holds the write lease
 * and the _encGate lock while it lists candidate files and passes them to DataKeyProver.
 * AlignLoadedDemoChronology first finds the latest date in the copied demo files. It then rewrites
 * their dates through ShiftDemoCsvDates and ShiftDemoInvoiceDates, which both write the changed
 * text back with WriteDataText.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenviVia.Core;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Fills a DataHealthReport with folder statistics, encryption state and record counts; it
    /// never throws for a bad store, because each count is read in its own try block.
    /// </summary>
    public DataHealthReport GetDataHealth()
    {
        // When the request is scoped to a partner, the folder path is blanked and the early return
        // below leaves every count at its default.
        var report = new DataHealthReport { DataFolder = IsRequestScopedToPartner ? "" : _dataFolder };
        if (IsRequestScopedToPartner)
        {
            return report;
        }

        try
        {
            // Only top-level files are counted; a missing folder gives FileCount 0 and a null
            // LastSaveUtc.
            string[] files = Directory.Exists(_dataFolder)
                ? Directory.GetFiles(_dataFolder, "*", SearchOption.TopDirectoryOnly)
                : Array.Empty<string>();
            // FileCount is set before the loop, so if reading a FileInfo throws, the count is kept
            // while TotalBytes and LastSaveUtc stay at their defaults.
            report.FileCount = files.Length;
            long totalBytes = 0;
            // DateTime.MinValue marks "no file seen" and becomes null below, so an empty folder
            // reports no last save time.
            DateTime lastWrite = DateTime.MinValue;
            foreach (string file in files)
            {
                var info = new FileInfo(file);
                totalBytes += info.Length;
                if (info.LastWriteTimeUtc > lastWrite)
                {
                    lastWrite = info.LastWriteTimeUtc;
                }
            }
            report.TotalBytes = totalBytes;
            report.LastSaveUtc = lastWrite == DateTime.MinValue ? null : lastWrite;
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Data Health could not inspect the data folder");
            // The method does not return here, so encryption state and the record counts are still
            // filled in after a folder error.
            report.FolderError = "BrimeMex couldn't inspect this folder just now.";
        }

        report.EncryptionMode = EncryptionModeValue.ToString();
        report.EncryptionLocked = EncryptionLocked;
        report.EncryptionError = EncryptionError;

        // The empty catch leaves AccountCount at its default, so one unreadable store does not
        // hide the counts from the other stores.
        try
        {
            report.AccountCount = LoadAccounts().Count;
        }
        catch
        {
        }

        try
        {
            report.HoldingCount = ReadCsv("holdings.csv").Count;
        }
        catch
        {
        }

        try
        {
            List<LedgerTransaction> transactions = LoadLedgerTransactions();
            report.TransactionCount = transactions.Count;
            // Counts extra copies among transactions with the same calendar day, amount, account
            // and trimmed lower-cased payee, using Description when Payee is empty. Example: three
            // rows on one day for 12.50 on account 4, with payees "Cafe " and "cafe", form one
            // group of 3 and add 2.
            report.DuplicateCandidates = transactions
                .GroupBy(t => (t.Date.Date, t.Amount, t.AccountId,
                    (string.IsNullOrEmpty(t.Payee) ? t.Description : t.Payee).Trim().ToLowerInvariant()))
                .Where(g => g.Count() > 1)
                .Sum(g => g.Count() - 1);
        }
        catch
        {
        }

        try
        {
            // Blank Month values are ignored and months are compared case-insensitively, so a
            // month that appears three times adds 2 to the duplicate count.
            report.DuplicateBusinessMonths = ReadCsv("business-monthly.csv")
                .Select(row => row.GetValueOrDefault("Month", "").Trim())
                .Where(month => !string.IsNullOrWhiteSpace(month))
                .GroupBy(month => month, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Sum(g => g.Count() - 1);
        }
        catch
        {
        }

        try
        {
            // A missing invoice store is reported as zero invoices rather than being left to the
            // catch.
            if (!DataFileExists(InvoiceStoreFileName))
            {
                report.InvoiceCount = 0;
            }
            else
            {
                // The deserialized store passes through RequireReadableShape before counting, and
                // only entries whose IsInvoice is true are counted; any exception leaves
                // InvoiceCount at its default.
                InvoiceStore store = InvoiceNormalization.RequireReadableShape(
                    JsonSerializer.Deserialize<InvoiceStore>(ReadDataText(InvoiceStoreFileName),
                        DataServiceDefaultJsonContext.Default.InvoiceStore));
                report.InvoiceCount = store.Invoices.Count(invoice => invoice.IsInvoice);
            }
        }
        catch
        {
        }

        try
        {
            report.UnreadableTaxOrganizers = FindUnreadableTaxOrganizers(null);
        }
        catch
        {
        }

        return report;
    }

    /// <summary>
    /// Holds the data write lease and then the _encGate lock for the whole inventory and proof;
    /// keep that order. The first entry it refuses ends the proof with an Unreadable outcome that
    /// names that entry.
    /// </summary>
    public DataKeyProof ProveDataKeyAgainstLiveFolder(byte[] dek, DataKeyProofLimits? limits = null,
        bool requireSealed = false, Func<string, string, bool>? exclude = null)
    {
        using (AcquireDataWriteLease(null))
        {
            lock (_encGate)
            {
                // The root is normalized to a full path without a trailing separator, so the
                // Path.Combine results below and the absolute paths passed to exclude share one
                // form. A root that is not a real directory is reported as Unreadable with "." as
                // the name.
                string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_dataFolder));
                if (!DataKeyProver.IsRealDirectory(root))
                {
                    return new DataKeyProof(DataKeyProofOutcome.Unreadable, 0, 0, ".");
                }

                var found = new List<string>();
                // The candidates are bare file names: the matches for each glob in the top folder,
                // followed by the fixed named files.
                IEnumerable<string> candidates = EncryptableGlobs
                    .SelectMany(glob => Directory.Exists(root)
                        ? Directory.EnumerateFiles(root, glob).Select(path => Path.GetFileName(path))
                        : Array.Empty<string>())
                    .Concat(GatewayOwnedNamedFiles);
                foreach (string name in candidates)
                {
                    string full = Path.Combine(root, name);
                    if (DataKeyProver.Exists(full))
                    {
                        // A directory or reparse point at a candidate name aborts the whole proof
                        // instead of being skipped.
                        if ((File.GetAttributes(full) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                        {
                            return new DataKeyProof(DataKeyProofOutcome.Unreadable, 0, 0, name);
                        }
                        found.Add(name);
                    }
                }

                foreach (string subtree in GatewayOwnedSubtrees)
                {
                    // Each owned subtree is inventoried into found; a non-null result names the
                    // link it refused and stops the proof.
                    string? refused = DataKeyProver.InventoryRefusingLinks(root, subtree, found);
                    if (refused != null)
                    {
                        return new DataKeyProof(DataKeyProofOutcome.Unreadable, 0, 0, refused);
                    }
                }

                // Clutter inside the owned subtrees is dropped before the caller's exclude filter
                // runs, so exclude never sees those paths.
                found.RemoveAll(path => IsGatewaySubtreeClutter(path));
                // exclude receives the relative path with forward slashes and the absolute path,
                // and a true result drops the file. Example: "sub\a.csv" is passed as "sub/a.csv".
                List<string> selected = exclude == null
                    ? found
                    : found.Where(relative => !exclude(relative.Replace('\\', '/'),
                        Path.GetFullPath(Path.Combine(root, relative)))).ToList();
                // The proof outcome comes entirely from ProveFiles, which is told whether a SQLite
                // store is present in the root.
                return DataKeyProver.ProveFiles(dek, root, selected, DataKeyProver.HasSqliteStore(root),
                    limits, requireSealed);
            }
        }
    }

    /// <summary>
    /// Runs independent plausibility checks and appends flags to one report. A check that throws
    /// stops only itself, and any flags it has already added are kept.
    /// </summary>
    public DataSanityReport GetDataSanityCheck()
    {
        var report = new DataSanityReport();
        if (IsRequestScopedToPartner)
        {
            return report;
        }

        // The local date is read once, so every age and future-date test in the checks below uses
        // the same day.
        DateTime today = DateTime.Today;

        try
        {
            List<Account> openAccounts = LoadAccounts().Where(a => !a.Closed).ToList();
            // Maps each account id to the latest AsOfDate among its balance rows; an open account
            // with no rows gets the "no snapshot" warning.
            Dictionary<int, DateTime> latestSnapshots = LoadAccountBalances()
                .GroupBy(b => b.AccountId)
                .ToDictionary(g => g.Key, g => g.Max(b => b.AsOfDate));
            foreach (Account account in openAccounts)
            {
                if (!latestSnapshots.TryGetValue(account.AccountId, out DateTime asOf))
                {
                    report.Flags.Add(new DataSanityFlag
                    {
                        Severity = "warn",
                        Title = "No balance snapshot on file for " + account.AccountName,
                        Detail = "This account exists but has no balance ever recorded. Net worth math excludes it.",
                        FixHref = "/Accounts",
                        FixLabel = "Add balance"
                    });
                }
                else
                {
                    // Only snapshots older than 90 days are flagged, at info level up to 180 days
                    // and warn beyond that. Example: 90 days gives no flag, 120 days gives info
                    // and 200 days gives warn.
                    int ageDays = (today - asOf).Days;
                    if (ageDays > 90)
                    {
                        report.Flags.Add(new DataSanityFlag
                        {
                            Severity = ageDays > 180 ? "warn" : "info",
                            Title = $"{account.AccountName} last updated {ageDays} days ago",
                            Detail = $"Last snapshot was {asOf:MMM d, yyyy}. Net worth and trends are using stale data for this account.",
                            FixHref = "/MonthlyClose",
                            FixLabel = "Snapshot now"
                        });
                    }
                }
            }
        }
        catch
        {
        }

        try
        {
            foreach (Subscription subscription in LoadSubscriptions()
                         .Where(s => string.Equals(s.Status, "Active", StringComparison.OrdinalIgnoreCase)))
            {
                // Only active subscriptions whose post-promo price is exactly zero are flagged;
                // the status test ignores case.
                if (subscription.PostPromoPrice == 0m)
                {
                    report.Flags.Add(new DataSanityFlag
                    {
                        Severity = "info",
                        Title = subscription.Merchant + " subscription has $0 post-promo price",
                        Detail = "Either it's a genuinely free service (no warning needed) or the post-promo price wasn't entered. The rollover alert won't fire correctly until this is set.",
                        FixHref = "/Subscriptions",
                        FixLabel = "Update"
                    });
                }
            }
        }
        catch
        {
        }

        try
        {
            // The cost must be above zero and below 2,500, so a zero cost or a cost of exactly
            // 2,500 is not flagged.
            foreach (BusinessAsset asset in LoadAssets().Where(a => a.Cost > 0m && a.Cost < 2500m))
            {
                report.Flags.Add(new DataSanityFlag
                {
                    Severity = "info",
                    Title = "Asset \"" + asset.Description + "\" is under $2,500",
                    Detail = $"Cost {asset.Cost:C0}. Items this small generally belong on Line 22 (Supplies) or Line 18 (Office Expense), not depreciation Line 13.",
                    FixHref = "/Business#assets",
                    FixLabel = "Review"
                });
            }
        }
        catch
        {
        }

        try
        {
            foreach (Dictionary<string, string> row in ReadCsv("business-mileage.csv"))
            {
                // A trip is flagged only when it is strictly over 1,000 miles; a row with no Date
                // shows "?" in the title.
                decimal miles = ParseMoney(row.GetValueOrDefault("Miles"));
                if (miles > 1000m)
                {
                    string date = row.GetValueOrDefault("Date", "?");
                    report.Flags.Add(new DataSanityFlag
                    {
                        Severity = "info",
                        Title = $"Mileage entry of {miles:0.#} mi on {date}",
                        Detail = "1,000+ miles in a single trip is unusual. If this is correct (cross-country drive), no action needed; otherwise check for a typo.",
                        FixHref = "/Business",
                        FixLabel = "Review"
                    });
                }
            }
        }
        catch
        {
        }

        try
        {
            int futureCount = 0;
            DateTime latestFuture = DateTime.MinValue;
            foreach (Dictionary<string, string> row in ReadCsv("transactions.csv"))
            {
                // Dates are parsed with the invariant culture, and unparseable dates are skipped.
                // Only dates more than seven days after today count, and they are merged into one
                // flag that gives the count and the latest date.
                if (DateTime.TryParse(row.GetValueOrDefault("Date"), CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out DateTime date) && date > today.AddDays(7))
                {
                    futureCount++;
                    if (date > latestFuture)
                    {
                        latestFuture = date;
                    }
                }
            }
            if (futureCount > 0)
            {
                report.Flags.Add(new DataSanityFlag
                {
                    Severity = "warn",
                    Title = $"{futureCount} transaction{(futureCount == 1 ? "" : "s")} dated in the future",
                    Detail = $"Latest is {latestFuture:yyyy-MM-dd}. Future-dated transactions are usually a data-entry typo (year off by one). Check Transactions for review.",
                    FixHref = "/Transactions",
                    FixLabel = "Review"
                });
            }
        }
        catch
        {
        }

        try
        {
            foreach (Dictionary<string, string> row in ReadCsv(PersonalRecurringFile))
            {
                // Rows marked Excluded (case-insensitive) and rows with a non-zero monthly
                // equivalent are skipped; the rows left are also skipped when their Item is blank.
                if (string.Equals(row.GetValueOrDefault("Status", ""), "Excluded", StringComparison.OrdinalIgnoreCase)
                    || ParseMoney(row.GetValueOrDefault("Monthly Equivalent")) != 0m)
                {
                    continue;
                }
                string item = row.GetValueOrDefault("Item", "");
                if (!string.IsNullOrWhiteSpace(item))
                {
                    report.Flags.Add(new DataSanityFlag
                    {
                        Severity = "info",
                        Title = "Recurring item \"" + item + "\" has $0 monthly equivalent",
                        Detail = "An active recurring item with zero amount doesn't show on cash flow. Either set an amount or mark it Excluded.",
                        FixHref = "/CashFlow",
                        FixLabel = "Review"
                    });
                }
            }
        }
        catch
        {
        }

        try
        {
            // The Schedule C figures and the home office figures both come from the current
            // calendar year.
            ScheduleCReport scheduleC = GetScheduleCReport(today.Year);
            HomeOfficeCalculation homeOffice = this.LoadHomeOffice(today.Year);
            if (homeOffice.IsConfigured && scheduleC.TentativeProfit < 0m && homeOffice.RecommendedDeduction > 0m)
            {
                report.Flags.Add(new DataSanityFlag
                {
                    Severity = "info",
                    Title = "Home office deduction can't be used this year",
                    Detail = $"Tentative profit is {scheduleC.TentativeProfit:C0}, so Line 30 home office deduction of {homeOffice.RecommendedDeduction:C0} won't apply. The excess can be carried over via Form 8829 — we don't track that yet, so flag it for your CPA.",
                    FixHref = "/Business#home-office",
                    FixLabel = "Review"
                });
            }
            if (scheduleC.GrossIncome > 0m && scheduleC.NetProfit > scheduleC.GrossIncome)
            {
                report.Flags.Add(new DataSanityFlag
                {
                    Severity = "warn",
                    Title = "Schedule C net profit exceeds gross income",
                    Detail = $"Net profit {scheduleC.NetProfit:C0} > gross income {scheduleC.GrossIncome:C0}. Usually means expenses are net-positive (more refunds than charges) — likely a categorization issue on your business accounts.",
                    FixHref = "/Business#schedule-c",
                    FixLabel = "Review"
                });
            }
            // One entry of 100 or more triggers the flag, but its title counts every unmapped
            // entry, including smaller ones.
            if (scheduleC.Unmapped.Any(u => u.Amount >= 100m))
            {
                ScheduleCUnmapped biggest = scheduleC.Unmapped.OrderByDescending(u => u.Amount).First();
                ScheduleCUnmapped? noCategory = scheduleC.Unmapped.FirstOrDefault(u => u.IsNoCategory);
                // The single no-category entry is counted separately. Example: three unmapped
                // entries, one of which has no category, give "2 unmapped categories and 5
                // business transactions with no category" when that entry's TxCount is 5.
                int unmappedCategories = scheduleC.Unmapped.Count - (noCategory != null ? 1 : 0);
                var parts = new List<string>();
                if (unmappedCategories > 0)
                {
                    parts.Add($"{unmappedCategories} unmapped categor{(unmappedCategories == 1 ? "y" : "ies")}");
                }
                if (noCategory != null)
                {
                    parts.Add($"{noCategory.TxCount} business transaction{(noCategory.TxCount == 1 ? "" : "s")} with no category");
                }
                string detail = $"Biggest: {biggest.CategoryName} at {biggest.Amount:C0}. These don't flow into any Schedule C line and aren't counted on your tax return.";
                if (noCategory != null)
                {
                    detail += " The ones with no category need a category on Transactions first; then map that category.";
                }
                report.Flags.Add(new DataSanityFlag
                {
                    Severity = "info",
                    Title = string.Join(" and ", parts) + " on Schedule C",
                    Detail = detail,
                    FixHref = "/Business#schedule-c",
                    FixLabel = "Review"
                });
            }
        }
        catch
        {
        }

        try
        {
            // Status is compared to "active" case-sensitively, unlike the subscription check
            // above.
            foreach (BalanceTransfer transfer in LoadBalanceTransfers("balance-transfers.csv", false, null)
                         .Where(b => b.Status == "active"))
            {
                if (transfer.CurrentBalance == 0m && transfer.Amount > 0m)
                {
                    report.Flags.Add(new DataSanityFlag
                    {
                        Severity = "info",
                        Title = "BT on " + transfer.ToCardName + " shows $0 balance but still active",
                        Detail = "If you've paid it off, mark it Done so it stops showing in the active list.",
                        FixHref = "/BalanceTransfers",
                        FixLabel = "Update"
                    });
                }
            }
        }
        catch
        {
        }

        return report;
    }

    /// <summary>
    /// Finds the latest date across the anchor columns of copied CSV files and the invoice
    /// CreatedAt values. It then shifts the date columns of the copied files so that this latest
    /// date lands on alignThrough, and reports the anchor, the new latest date, the shift, the
    /// number of values changed and the files it skipped.
    /// </summary>
    private DemoChronologyAlignment AlignLoadedDemoChronology(IReadOnlySet<string> copiedNames, DateTime alignThrough)
    {
        var skipped = new List<string>();
        DateTime? latest = null;

        foreach ((string fileName, string[] columns) in DemoChronologyAnchorColumns)
        {
            if (!copiedNames.Contains(fileName))
            {
                continue;
            }
            try
            {
                foreach (Dictionary<string, string> row in ReadCsv(fileName))
                {
                    foreach (string column in columns)
                    {
                        // Only the calendar day is compared and kept, so any time of day in the
                        // data does not affect the anchor.
                        if (row.TryGetValue(column, out string? value)
                            && TryReadDemoDate(value, out DateTime date, out _)
                            && (!latest.HasValue || date.Date > latest.Value.Date))
                        {
                            latest = date.Date;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A file that cannot be read is recorded as skipped, but the shifting loop below
                // still tries to rewrite it.
                skipped.Add(fileName);
                _log?.LogWarning(ex, "Demo chronology could not inspect {File}", fileName);
            }
        }

        if (copiedNames.Contains(InvoiceStoreFileName))
        {
            try
            {
                // Collects every JSON value under a property named CreatedAt, in any case.
                foreach (string value in FindJsonDateValues(JsonNode.Parse(ReadDataText(InvoiceStoreFileName)),
                             new HashSet<string>(new[] { "CreatedAt" }, StringComparer.OrdinalIgnoreCase)))
                {
                    if (TryReadDemoDate(value, out DateTime date, out _)
                        && (!latest.HasValue || date.Date > latest.Value.Date))
                    {
                        latest = date.Date;
                    }
                }
            }
            catch (Exception ex)
            {
                skipped.Add(InvoiceStoreFileName);
                _log?.LogWarning(ex, "Demo chronology could not inspect invoices.json");
            }
        }

        // When no dates are found, nothing is shifted and the anchor is reported as null.
        if (!latest.HasValue)
        {
            return new DemoChronologyAlignment(null, null, 0, 0, skipped);
        }

        DateTime anchor = latest.Value.Date;
        // shiftDays is negative when the data runs past alignThrough. shiftMonths counts
        // calendar-month steps regardless of the day: an anchor in month 1 and a target in month 3
        // give 2.
        int shiftDays = (alignThrough.Date - anchor).Days;
        int shiftMonths = (alignThrough.Year - anchor.Year) * 12 + alignThrough.Month - anchor.Month;
        // A zero-day shift rewrites nothing; the month shift is also zero in that case, because
        // both dates are the same day.
        if (shiftDays == 0)
        {
            return new DemoChronologyAlignment(anchor, alignThrough.Date, 0, 0, skipped);
        }

        int shifted = 0;
        foreach ((string fileName, string[] columns) in DemoChronologyCsvColumns)
        {
            if (!copiedNames.Contains(fileName))
            {
                continue;
            }
            try
            {
                shifted += ShiftDemoCsvDates(fileName, columns, shiftDays, shiftMonths);
            }
            catch (Exception ex)
            {
                // A file that already failed while the anchor was being found is not listed a
                // second time.
                if (!skipped.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                {
                    skipped.Add(fileName);
                }
                _log?.LogWarning(ex, "Demo chronology could not align {File}", fileName);
            }
        }

        if (copiedNames.Contains(InvoiceStoreFileName))
        {
            try
            {
                shifted += ShiftDemoInvoiceDates(shiftDays);
            }
            catch (Exception ex)
            {
                if (!skipped.Contains(InvoiceStoreFileName, StringComparer.OrdinalIgnoreCase))
                {
                    skipped.Add(InvoiceStoreFileName);
                }
                _log?.LogWarning(ex, "Demo chronology could not align invoices.json");
            }
        }

        // anchor plus shiftDays equals alignThrough's date, so the second value is the new latest
        // date.
        return new DemoChronologyAlignment(anchor, anchor.AddDays(shiftDays), shiftDays, shifted, skipped);
    }

    /// <summary>
    /// Rewrites the given date columns of one CSV file and returns how many values changed; the
    /// file is written only when at least one value changed.
    /// </summary>
    private int ShiftDemoCsvDates(string fileName, IReadOnlyCollection<string> dateColumns, int shiftDays, int shiftMonths)
    {
        string[] lines = ReadDataLines(fileName);
        int headerIndex = 0;
        // Leading lines starting with '#' are kept as a preamble and are not parsed; a file made
        // only of such lines returns 0.
        while (headerIndex < lines.Length && lines[headerIndex].TrimStart().StartsWith('#'))
        {
            headerIndex++;
        }
        if (headerIndex >= lines.Length)
        {
            return 0;
        }

        string[] preamble = lines.Take(headerIndex).ToArray();
        // The remaining lines are joined with "\n" and parsed, so the first line after the
        // preamble becomes the header row.
        OwnedCsvTable table = OwnedCsvReader.Parse(string.Join("\n", lines.Skip(headerIndex)), false);
        string[] headers = table.Headers.ToArray();
        if (headers.Length == 0)
        {
            return 0;
        }

        var dateSet = new HashSet<string>(dateColumns, StringComparer.OrdinalIgnoreCase);
        var rows = new List<string[]>();
        int shifted = 0;
        foreach (OwnedCsvRow row in table.Rows)
        {
            // Each row is rebuilt in header order, and a missing field becomes an empty string.
            var values = new string[headers.Length];
            for (int index = 0; index < headers.Length; index++)
            {
                // Values that TryShiftDemoDate rejects are kept unchanged and are not counted.
                string value = row.GetField(headers[index]) ?? string.Empty;
                if (dateSet.Contains(headers[index])
                    && TryShiftDemoDate(value, shiftDays, shiftMonths, out string shiftedValue))
                {
                    value = shiftedValue;
                    shifted++;
                }
                values[index] = value;
            }
            rows.Add(values);
        }

        if (shifted == 0)
        {
            return 0;
        }

        // The preamble is copied back first, and the header and rows are then written into the
        // same builder through the StringWriter.
        var text = new StringBuilder();
        foreach (string line in preamble)
        {
            text.AppendLine(line);
        }
        using (var writer = new StringWriter(text, CultureInfo.InvariantCulture))
        {
            WriteCsvRow(writer, headers);
            foreach (string[] values in rows)
            {
                WriteCsvRow(writer, values);
            }
        }
        WriteDataText(fileName, text.ToString());
        return shifted;
    }

    /// <summary>
    /// Shifts the invoice store's date properties by whole days only, with no month shift, and
    /// returns how many values changed.
    /// </summary>
    private int ShiftDemoInvoiceDates(int shiftDays)
    {
        JsonNode? root = JsonNode.Parse(ReadDataText(InvoiceStoreFileName));
        // A document whose content is the JSON literal null parses to null and is left untouched.
        if (root == null)
        {
            return 0;
        }

        int shifted = ShiftJsonDateValues(root, DemoInvoiceDateProperties, shiftDays);
        // The file is rewritten only when something changed; the rewrite re-indents the whole
        // document and adds a trailing newline.
        if (shifted > 0)
        {
            WriteDataText(InvoiceStoreFileName,
                root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine);
        }
        return shifted;
    }
}
