/*
 * Holds two groups of work for the data service: helpers for an interrupted encryption change, and
 * readers and writers for several finance CSV files. For the encryption change,
 * EncryptionMigrationFilesWaitingWithTotal lists the files still waiting, using the pending flag,
 * the recorded stop in _encMigrationStoppedOn and the loaded key in _dek.
 * WhyFileCannotBeMovedAside supplies the refusal rule behind each entry's CanMoveAside flag.
 * SetAsideUnconvertedFile lists the files again and moves one only if its entry allows it. The
 * finance readers parse a vest forecast export, a 401(k) quarter history and account performance
 * exports, and Save401kQuarter adds or replaces history rows.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Flattens one inspection of the moved-aside files into names: unreadable, then linked, then
    /// not-found entries, then the custody file and the record file when their flags are set.
    /// </summary>
    public IReadOnlyList<string> MovedAsideFilesThatMayBeEncrypted()
    {
        var inspection = InspectFilesMovedAsideUnread();
        return inspection.Unreadable
            .Concat(inspection.Linked)
            .Concat(inspection.NotFound.Select(m => m.Name))
            .Concat(inspection.CustodyUnreadable ? [MovedAsideCustodyFile] : [])
            .Concat(inspection.RecordUnreadable ? [FileSetAsideMayBeEncryptedRecord] : [])
            .ToList();
    }

    /// <summary>
    /// Returns null when the file may be moved aside, otherwise a message saying why not. The
    /// checks run in order and the first refusal wins. With refusal false, the message leaves out
    /// "Nothing was moved." Backslashes become forward slashes first, so a name given either way
    /// matches the same entries.
    /// </summary>
    public static string? WhyFileCannotBeMovedAside(string fileName, bool refusal = true)
    {
        var name = fileName.Replace('\\', '/');
        if (string.Equals(name, "accounts.csv", StringComparison.OrdinalIgnoreCase))
        {
            return "BrimeMex won't move accounts.csv aside: your other money records belong to the accounts in it, and without it BrimeMex wouldn't open your data the next time it starts. "
                + (refusal ? "Nothing was moved. " : "")
                + "If another program has it open, close it. If it is read-only, clear that setting. If its permissions changed, restore them for your user account. Then retry. Until then you can make a backup below, and turning encryption back off below works without moving it as long as BrimeMex can read the file.";
        }
        // Exact names and subtree prefixes are both compared case-insensitively, so any name
        // starting with a listed subtree is refused.
        if (RecoveryRecordFiles.Contains(name, StringComparer.OrdinalIgnoreCase)
            || RecoveryRecordSubtrees.Any(s => name.StartsWith(s, StringComparison.OrdinalIgnoreCase)))
        {
            return $"BrimeMex won't move {name} aside: it records how to finish an interrupted change, and without it that change could be left half done. {(refusal ? "Nothing was moved. " : "")}If another program has it open, close it. If it is read-only, clear that setting. If its permissions changed, restore them for your user account. Then retry. Until then you can make a backup below, and turning encryption back off below works without moving it as long as BrimeMex can read the file.";
        }
        // Files that pass the two fixed refusals must still pass MayBeMovedAside's own rule.
        if (!MayBeMovedAside(name))
        {
            return $"BrimeMex won't move {name} aside: only files you added yourself (an invoice attachment, a receipt photo, the invoice logo) are moved, because without one of BrimeMex's own files it could lose track of a change or reuse a record number. {(refusal ? "Nothing was moved. " : "")}If another program has it open, close it. If it is read-only, clear that setting. If its permissions changed, restore them for your user account. Then retry. Until then you can make a backup below, and turning encryption back off below works without moving it as long as BrimeMex can read the file.";
        }
        return null;
    }

    public EncryptionMigrationStop? EncryptionMigrationStoppedOn => _encMigrationStoppedOn;

    /// <summary>
    /// True only when the recorded stop names this file, ignoring case, and its cause is neither a
    /// change before commit nor a replacement mid-copy.
    /// </summary>
    private bool StoppedBecauseOfTheFile(string fileName)
        => _encMigrationStoppedOn is { } stop
            && !(stop.Cause == EncryptionMigrationStopCause.FileChangedBeforeCommit
                || stop.Cause == EncryptionMigrationStopCause.FileReplacedMidCopy)
            && string.Equals(stop.FileName, fileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the recorded stop names this file with a cause the move-aside probe
    /// cannot observe itself.</summary>
    private bool StoppedForACauseTheProbeCannotSee(string fileName)
        => _encMigrationStoppedOn is { } stop
            && (stop.Cause == EncryptionMigrationStopCause.WatcherStillRunning
                || stop.Cause == EncryptionMigrationStopCause.NetworkSyncStillReading)
            && string.Equals(stop.FileName, fileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Moves one file an interrupted encryption change is waiting on, and can move aside, into a
    /// set-aside folder of its own, so the change can finish without it. The file is kept there,
    /// not deleted.
    /// </summary>
    public DataSetAsideResult SetAsideUnconvertedFile(string fileName)
    {
        // Passes int.MaxValue so the cap of a normal listing can't hide the requested file. The
        // name match here is ordinal and case-sensitive, unlike the stop-name checks.
        var waiting = EncryptionMigrationFilesWaitingWithTotal(int.MaxValue).Files
            .FirstOrDefault(f => string.Equals(f.FileName, fileName, StringComparison.Ordinal));
        // The pattern also rejects a null result, so a file that isn't waiting at all throws as
        // well.
        if (waiting is not { CanMoveAside: true })
            throw new InvalidOperationException($"The encryption change isn't waiting on {fileName} in a way moving it aside would help, so nothing was moved.");
        // The listing above took and released its own lease, so the move runs under a new one that
        // covers folder creation, the move and the record write.
        using var _ = AcquireDataWriteLease();
        var name = NewSetAsideFolderName("unconverted-");
        var folder = Path.Combine(SetAsideParentPath, name);
        // Keeps the relative path under the new folder: "attachments/a.pdf" lands at
        // folder/attachments/a.pdf, with the platform's separator.
        var target = Path.Combine(folder, fileName.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // File.Move without overwrite throws if the target exists. A freshly named folder keeps
        // the target new.
        File.Move(DataPath(fileName), target);
        // Writes the folder record only after the move succeeds, so a failed move leaves no
        // record.
        WriteSetAsideFolderRecord(folder, name, false);
        return new DataSetAsideResult(name, folder, 1) { MovedFileName = fileName };
    }

    public IReadOnlyList<EncryptionMigrationWaitingFile> EncryptionMigrationFilesWaiting(int max = 20)
        => EncryptionMigrationFilesWaitingWithTotal(max).Files;

    /// <summary>The files still waiting for an interrupted encryption change, at most
    /// <paramref name="max"/> of them, together with the full count. The listing is taken while
    /// holding the data write lease.</summary>
    public (IReadOnlyList<EncryptionMigrationWaitingFile> Files, int Count)
        EncryptionMigrationFilesWaitingWithTotal(int max = 20)
    {
        var waiting = new List<EncryptionMigrationWaitingFile>();
        using var _ = AcquireDataWriteLease();
        // Initialisation runs before _encMigrationPending is read, so the flag is read after
        // setup.
        EnsureEncryptionInit(false, false, null, false);
        if (!_encMigrationPending)
        {
            // With no change pending, nothing is waiting and the count is zero.
            return ([], 0);
        }
        IEnumerable<string> sources;
        try
        {
            // If the files can't be enumerated, the result is the same empty list and zero count
            // as when nothing is pending.
            sources = EncryptableFiles();
        }
        catch (IOException)
        {
            return ([], 0);
        }
        catch (UnauthorizedAccessException)
        {
            return ([], 0);
        }
        // The as-is record is loaded at most once per listing, on the first envelope-looking file,
        // and shared through the ref parameter.
        HashSet<string>? recorded = null;
        foreach (var fileName in sources)
        {
            string path = DataPath(fileName);
            try
            {
                // A file that no longer exists is not listed as waiting.
                if (!File.Exists(path))
                {
                    continue;
                }
                bool readOnly = (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
                // Reads up to 29 bytes. For a shorter or empty file, got is smaller and only those
                // bytes are checked.
                var head = new byte[29];
                int got;
                // The broad share flags let the open succeed while another process holds the file
                // for writing or deletion.
                using (var copy = File.Open(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    got = copy.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
                }
                // An encrypted file is done, unless its bytes are the ones recorded as kept as-is.
                if (AesGcmEnvelope.MayBeEnvelope(head.AsSpan(0, got))
                    && !IsRecordedAsItsOwnBytes(fileName, path, ref recorded))
                {
                    continue;
                }
                // Only files still in their old form reach the probe.
                var probeOutcome = ProbeForMoveAside(path);
                // A Healthy probe still counts as failing when the recorded stop names this file for
                // a cause the probe cannot observe.
                bool failingNow = probeOutcome == FileProbe.Failing
                    || (probeOutcome == FileProbe.Healthy && StoppedForACauseTheProbeCannotSee(fileName));
                // CanMoveAside needs both a current failure and no refusal reason. A healthy file
                // not named by the stop stays in the list but can't be moved.
                waiting.Add(new EncryptionMigrationWaitingFile(fileName, readOnly,
                    Unreadable: false, FailingNow: failingNow, failingNow && WhyFileCannotBeMovedAside(fileName) == null));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A file whose attributes or bytes can't be read is marked unreadable and failing.
                // Its read-only state is unknown, so it is reported as false.
                waiting.Add(new EncryptionMigrationWaitingFile(fileName, false,
                    Unreadable: true, FailingNow: true, WhyFileCannotBeMovedAside(fileName) == null));
            }
        }
        // Unreadable and failing files, and the file the run stopped on, lead the list.
        string? stoppedOn = _encMigrationStoppedOn?.FileName;
        // The key is 0 for unreadable, failing or stopped-on files and 1 for the rest. OrderBy is
        // stable, so each group keeps enumeration order.
        var fileWaiting = waiting
            .OrderBy(f => !f.Unreadable && !f.FailingNow && (stoppedOn is null ||
                !string.Equals(f.FileName, stoppedOn, StringComparison.OrdinalIgnoreCase)) ? 1 : 0)
            .ToList();
        // The count is taken before the cap, so a max of 20 with 35 waiting returns 20 files and
        // 35.
        return (fileWaiting.Take(max).ToList(), fileWaiting.Count);
    }

    /// <summary>Whether the file's current bytes match an entry in the sealed as-is record for
    /// this file name. Without a loaded key there is no record to read.</summary>
    private bool IsRecordedAsItsOwnBytes(string fileName, string path, ref HashSet<string>? recorded)
    {
        // Without a loaded key the record can't be read, so no file counts as kept as-is.
        if (_dek is null)
        {
            return false;
        }
        recorded ??= ReadSealAsIsRecord(_dek);
        // Each entry ends with a space and the Base64 of the UTF-8 name. "a.csv" gives "
        // YS5jc3Y=". This cheap check avoids reading the file when no entry names it.
        string pathPart = " " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(fileName));
        if (!recorded.Any(entry => entry.EndsWith(pathPart, StringComparison.Ordinal)))
        {
            return false;
        }
        // Needs an exact entry for the current bytes, so a file changed after it was recorded no
        // longer matches.
        return recorded.Contains(SealAsIsEntry(fileName, DurableFile.ReadAllBytesShared(path)));
    }

    /// <summary>Reads the vest forecast export: the stock price and its as-of date, the
    /// remaining and unvested value, unpaid cash dividends, and each year's vest events.</summary>
    public RsuForecast LoadRsuForecast(string fileName = "imports/PotentialIncomeForecastExport.csv")
    {
        // Quote characters only toggle comma splitting and are dropped, so "1,234.50",x gives two
        // fields. Fields are not trimmed, and an empty line still yields one empty field.
        static string[] Split(string line)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;
            foreach (var character in line)
            {
                if (character == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }
                if (character == ',' && !inQuotes)
                {
                    fields.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(character);
            }
            fields.Add(current.ToString());
            return fields.ToArray();
        }

        var forecast = new RsuForecast();
        // A missing export gives an empty forecast rather than an error.
        if (!DataFileExists(fileName))
        {
            return forecast;
        }

        var rows = ReadDataLines(fileName);
        for (int current = 0; current < rows.Length; current += 1)
        {
            string[] fields = Split(rows[current]);
            if (fields.Length >= 1 && fields[0].StartsWith("Stock Price as of date",
                    StringComparison.OrdinalIgnoreCase)
                && fields.Length >= 2 && DateTime.TryParse(fields[1], CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var asOf))
            {
                forecast.AsOf = asOf;
            }
            // Requires the label to equal "Stock Price", ignoring case, so the "Stock Price as of
            // date" row never sets the price.
            if (fields.Length >= 2 && fields[0].StartsWith("Stock Price", StringComparison.OrdinalIgnoreCase)
                && fields[0].Equals("Stock Price", StringComparison.OrdinalIgnoreCase))
            {
                forecast.StockPrice = ParseMoney(fields[1]);
            }
            // The values sit on the next row: its first cell is the remaining value and its second
            // the unvested value. The label row itself is not skipped.
            if (fields.Length >= 2 && fields[0].StartsWith("Total remaining value", StringComparison.OrdinalIgnoreCase)
                && rows.Length > current + 1)
            {
                string[] schedule = Split(rows[current + 1]);
                if (schedule.Length >= 2)
                {
                    forecast.TotalRemainingValue = ParseMoney(schedule[0]);
                    forecast.UnvestedValue = ParseMoney(schedule[1]);
                }
            }
            if (fields.Length >= 2 && fields[0].StartsWith("Unpaid cash dividends", StringComparison.OrdinalIgnoreCase)
                && rows.Length > current + 1)
            {
                string[] schedule = Split(rows[current + 1]);
                if (schedule.Length >= 2)
                {
                    // Only the second cell of the row after the dividends label is used.
                    forecast.CashDividends = ParseMoney(schedule[1]);
                }
            }
            // A label such as "2026 Events" opens a section of vest rows.
            var section = Regex.Match(fields[0] ?? "", "^(\\d{4})\\s+Events$", RegexOptions.IgnoreCase);
            if (section.Success)
            {
                int year = int.Parse(section.Groups[1].Value);
                // Skips the section label and the row after it, then reads rows until a blank
                // first cell, a "Total" row or the end. The outer loop's increment then passes
                // over that ending row.
                current += 2;
                for (; current < rows.Length; current++)
                {
                    string[] cells = Split(rows[current]);
                    if (cells.Length == 0 || string.IsNullOrWhiteSpace(cells[0]) || cells[0].StartsWith("Total", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                    // A row needs six cells, exact MM/dd/yyyy dates in cells 0 and 2, and an
                    // integer quantity. Rows that fail are dropped without ending the section.
                    if (cells.Length >= 6
                        && DateTime.TryParseExact(cells[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None,
                            out var exactVestDate)
                        && DateTime.TryParseExact(cells[2], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None,
                            out var eventAwardDate)
                        && int.TryParse(cells[3], NumberStyles.Any, CultureInfo.InvariantCulture, out int eventQuantity))
                    {
                        forecast.Events.Add(new RsuVestEvent
                        {
                            VestDate = exactVestDate,
                            AwardCode = cells[1].Trim(),
                            AwardDate = eventAwardDate,
                            Quantity = eventQuantity,
                            EstimatedValue = ParseMoney(cells[4]),
                            CashDividends = ParseMoney(cells[5])
                        });
                    }
                }
            }
        }
        return forecast;
    }

    /// <summary>Reads your own 401(k) quarterly record, one row per quarter-end:
    /// QuarterEnd, VestedBalance, LoanOutstanding, TotalPlanValue (= vested + loan), Notes.</summary>
    public List<K401QuarterPoint> Load401kHistory(string fileName = "retirement-401k-history.csv")
    {
        var rows = new List<K401QuarterPoint>();
        if (!DataFileExists(fileName))
        {
            return rows;
        }
        foreach (var line in ReadDataLines(fileName))
        {
            // Skips blank lines, lines starting with '#' and the QuarterEnd header.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith("QuarterEnd", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var f = ParseCsvLine(line);
            // Rows with fewer than four fields or an unparseable date are dropped. The stored
            // total is read as written, not recomputed.
            if (f.Length >= 4 && DateTime.TryParse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var quarterEnd))
            {
                rows.Add(new K401QuarterPoint
                {
                    QuarterEnd = quarterEnd,
                    VestedBalance = ParseMoney(f[1]),
                    LoanOutstanding = ParseMoney(f[2]),
                    TotalPlanValue = ParseMoney(f[3]),
                    Notes = f.Length > 4 ? f[4] : ""
                });
            }
        }
        // OrderBy is stable, so rows with the same quarter end keep their file order.
        return rows.OrderBy(r => r.QuarterEnd).ToList();
    }

    /// <summary>Adds one quarter to the 401(k) record, or replaces the row saved under the
    /// same quarter end. The total written is always vested balance plus loan, and the file is
    /// rewritten under the data write lock.</summary>
    public K401QuarterSaveOutcome Save401kQuarter(K401QuarterPoint quarter, string fileName = "retirement-401k-history.csv")
    {
        ArgumentNullException.ThrowIfNull(quarter);
        return WithDataWriteLock(() =>
        {
            // Everything runs inside the write lock, so the read, the row match and the rewrite
            // see the same file.
            EnsureCsv(fileName, K401HistoryHeader);
            var lines = ReadDataLines(fileName).ToList();
            // Only the date is kept, so two points on the same day share a row, keyed as in
            // 2024-03-31.
            string key = quarter.QuarterEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The quarter's own TotalPlanValue is ignored. Vested 10000 plus loan 2500 writes
            // 12500.00.
            decimal total = quarter.VestedBalance + quarter.LoanOutstanding;
            string line = string.Join(",", key, quarter.VestedBalance.ToString("0.00", CultureInfo.InvariantCulture),
                quarter.LoanOutstanding.ToString("0.00", CultureInfo.InvariantCulture), total.ToString("0.00", CultureInfo.InvariantCulture),
                CsvEscape(quarter.Notes ?? ""));
            int existing = -1;
            // Matches on the raw text prefix, such as "2024-03-31,". Only the first such row is
            // replaced, and a row written with another date format isn't found, so a new row is
            // appended.
            for (int index = 0; index < lines.Count; index++)
            {
                string candidate = lines[index];
                if (!candidate.StartsWith("#", StringComparison.Ordinal)
                    && !candidate.StartsWith("QuarterEnd", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(candidate)
                    && candidate.StartsWith(key + ",", StringComparison.Ordinal))
                {
                    existing = index;
                    break;
                }
            }

            K401QuarterSaveOutcome outcome;
            if (existing >= 0)
            {
                lines[existing] = line;
                outcome = K401QuarterSaveOutcome.Replaced;
            }
            else
            {
                lines.Add(line);
                outcome = K401QuarterSaveOutcome.Added;
            }

            // The whole file is rewritten with the changed or added line.
            WriteDataLines(fileName, lines);
            return outcome;
        });
    }

    /// <summary>Reads every Merrill performance export (ExportData*.csv) in the imports folder,
    /// sorted by account label.</summary>
    public List<MerrillAccountPerformance> LoadMerrillPerformance()
    {
        var results = new List<MerrillAccountPerformance>();
        string folder = Path.Combine(_dataFolder, "imports");
        if (!Directory.Exists(folder))
        {
            return results;
        }
        // Unlike the forecast reader's splitter, this one trims each field.
        static string[] Split(string line)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;
            foreach (var character in line)
            {
                if (character == '"') { inQuotes = !inQuotes; continue; }
                if (character == ',' && !inQuotes) { fields.Add(current.ToString().Trim()); current.Clear(); continue; }
                current.Append(character);
            }
            fields.Add(current.ToString().Trim());
            return [.. fields];
        }
        foreach (var file in Directory.GetFiles(folder, "ExportData*.csv"))
        {
            // Reads each export straight from disk with File.ReadAllLines, not through
            // ReadDataLines.
            var lines = File.ReadAllLines(file);
            // Files shorter than ten lines, or without the cumulative return heading in their
            // first ten, are skipped entirely.
            if (lines.Length < 10 || !lines.Take(10).Any(l => l.Contains("Cumulative time weighted return", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            var entry = new MerrillAccountPerformance { SourceFile = Path.GetFileName(file) };
            foreach (var preamble in lines)
            {
                if (preamble.StartsWith("Selected account(s)", StringComparison.OrdinalIgnoreCase))
                {
                    // The label is the text after the first colon of the first "Selected
                    // account(s)" line. With no colon, the label is left unset.
                    int colon = preamble.IndexOf(':');
                    if (colon < 0)
                    {
                        break;
                    }
                    entry.AccountLabel = preamble[(colon + 1)..].Trim();
                    break;
                }
            }
            // The bound stops one line early so scan + 1 stays in range. The row after the heading
            // gives the label in cell 0 and the dollar change in cell 2.
            for (int scan = 0; scan < lines.Length - 1; scan++)
            {
                if (lines[scan].Contains("Cumulative time weighted return", StringComparison.OrdinalIgnoreCase))
                {
                    var returns = Split(lines[scan + 1]);
                    if (returns.Length < 3)
                    {
                        break;
                    }
                    entry.CumulativeReturnLabel = returns[0];
                    entry.TotalDollarChange = ParseMoney(returns[2]);
                    break;
                }
            }
            int header = -1;
            for (int scan = 0; scan < lines.Length; scan++)
            {
                // The period table starts after the first line containing both "Period" and
                // "Opening Balance".
                if (lines[scan].Contains("Period", StringComparison.OrdinalIgnoreCase) && lines[scan].Contains("Opening Balance", StringComparison.OrdinalIgnoreCase))
                {
                    header = scan;
                    break;
                }
            }
            if (header < 0)
            {
                // No period table in this file: the entry is still listed, without rows.
                results.Add(entry);
                continue;
            }
            for (int scan = header + 1; scan < lines.Length; scan++)
            {
                if (string.IsNullOrWhiteSpace(lines[scan]))
                {
                    continue;
                }
                var fields = Split(lines[scan]);
                // Rows with fewer than six cells or an empty first cell are dropped without ending
                // the table, and a seventh cell becomes the return label.
                if (fields.Length >= 6 && !string.IsNullOrEmpty(fields[0]))
                {
                    entry.Rows.Add(new MerrillPerformanceRow
                    {
                        Period = fields[0],
                        OpeningBalance = ParseMoney(fields[1]),
                        NetContribWithdraw = ParseMoney(fields[2]),
                        InterestDividends = ParseMoney(fields[3]),
                        AppreciationDepreciation = ParseMoney(fields[4]),
                        ClosingBalance = ParseMoney(fields[5]),
                        ReturnLabel = fields.Length > 6 ? fields[6] : ""
                    });
                }
            }
            results.Add(entry);
        }
        // Sorts by account label ignoring case, and files without a label are still included.
        return results.OrderBy(p => p.AccountLabel, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
