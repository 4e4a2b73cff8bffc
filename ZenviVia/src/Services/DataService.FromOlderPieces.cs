/*
 * Gathers DataService members that read and write files in the data folder given by `_dataFolder`.
 * They render a markdown file as HTML, clear example-data files under the data write lock, derive
 * a 32-byte key with Argon2id, and read, write and delete the JSON encryption marker. They also
 * turn broker CSV exports into an RSU lot ledger (oldest lots matched to sales first) and a 401k
 * activity summary with monthly, trailing-12 and year-to-date totals. The rest previews ledger
 * appends for duplicates, appends account-balance rows and matches an imported grant to a saved
 * one. The two local CSV splitters and `WriteCsvRow` are what the readers and the balance writer
 * use for field splitting and quoting.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Konscious.Security.Cryptography;
using Markdig;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// Members only the older DataService pieces (*.Older.cs) declare, which the built pieces and the
/// pages call. The rest of those pieces repeats the built pieces and stays out of the build.
/// </summary>
public partial class DataService
{
    // From the older piece DataService.StaticReadonlyFields.Older.cs.
    private static List<PayeeHeuristic> _heuristicsSorted;
    private static List<PayeeHeuristic> _extraHeuristics;
    private PersonalSqliteReadSnapshotCache _personalSqliteReadSnapshotCache;

    // From the older piece DataService.BusinessSqlite.Older.cs.
    private BusinessSqliteReadSnapshotCache? _businessSqliteReadSnapshotCache;

    // From the older piece DataService.CashFlowSummary.Older.cs.
    public string ReadMarkdownAsHtml(string fileName)
    {
        // A missing file yields a small HTML notice instead of an exception, so the caller can
        // always show the returned string.
        if (!DataFileExists(fileName)) return "<p><em>File not found.</em></p>";
        var md = ReadDataText(fileName);
        // DisableHtml makes raw HTML inside the markdown appear as escaped text instead of passing
        // into the output; the pipeline is rebuilt on every call.
        var pipeline = new Markdig.MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml().Build();
        return Markdig.Markdown.ToHtml(md, pipeline);
    }

    // From the older piece DataService.DemoDataLoad.Older.cs.
    /// <summary>
    /// Removes the example data (payload basenames, explore residue and the marker) from a folder that
    /// carries the example-data marker. Never-in-demo files are never touched.
    /// </summary>
    public DemoClearResult ClearDemoData() =>
        WithDataWriteLock(() =>
        {
            // Two separate checks must both pass before anything is deleted: IsDemoData must
            // agree, and the marker file must exist on disk.
            if (!IsDemoData())
            {
                return new DemoClearResult
                {
                    Success = false,
                    Message = "This folder isn't example data — nothing was deleted."
                };
            }
            if (!File.Exists(Path.Combine(_dataFolder, "demo-household.txt")))
            {
                return new DemoClearResult
                {
                    Success = false,
                    Message = "This folder doesn't carry the example-data marker — to be safe, nothing was deleted. Load a demo household again to refresh it, then clear."
                };
            }
            // A null set means the payload list could not be found, and the method stops instead
            // of guessing which files to delete.
            HashSet<string>? removable = DemoCanonicalFileNames();
            if (removable == null)
            {
                return new DemoClearResult
                {
                    Success = false,
                    Message = "Couldn't locate the example-data payload to know exactly what to remove — nothing was deleted."
                };
            }
            // The explore residue names join the same set so one pass over the folder removes both
            // kinds.
            foreach (string residue in ExplorePlayResidueFileNames)
            {
                removable.Add(residue);
            }

            int deleted = 0;
            List<string> failed = new();
            try
            {
                // Directory.GetFiles without a search option lists only the top folder, so
                // subfolders and their files are left alone.
                foreach (string path in Directory.GetFiles(_dataFolder))
                {
                    string fileName = Path.GetFileName(path);
                    // This check runs before the removable test, so a name that is in both lists
                    // is kept.
                    if (NeverDemoFileNames.Contains(fileName))
                    {
                        continue;
                    }
                    // The marker file is matched ignoring case and is deleted in the same pass as
                    // the payload.
                    if (string.Equals(fileName, "demo-household.txt", StringComparison.OrdinalIgnoreCase) || removable.Contains(fileName))
                    {
                        // A file that fails to delete is recorded and logged, and the loop goes
                        // on, so one locked file does not stop the rest.
                        try
                        {
                            File.Delete(path);
                            deleted++;
                        }
                        catch (Exception ex)
                        {
                            failed.Add(fileName);
                            if (_log is { } logger)
                            {
                                logger.LogWarning(ex, "Demo clear could not delete {File}", fileName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when something outside the per-file try throws, such as listing the
                // folder; the count deleted so far is still reported, and caches and shadows are
                // not reset on this path.
                if (_log is { } logger)
                {
                    logger.LogWarning(ex, "Demo clear could not finish");
                }
                return new DemoClearResult
                {
                    Success = false,
                    Deleted = deleted,
                    Message = "Couldn't finish clearing example data. Some files may still be in use; close other apps that might have them open, then try again."
                };
            }

            // After the pass, the ledger caches and both SQLite shadow files are dropped, so later
            // reads rebuild from the files that remain.
            InvalidateLedgerCaches();
            DeleteBusinessSqliteShadowIfExists();
            DeletePersonalSqliteShadowIfExists();
            // Success needs zero failures: for example, 12 deleted and 1 failed gives Success
            // false and "Removed 12 files; 1 couldn't be deleted."
            return new DemoClearResult
            {
                Success = failed.Count == 0,
                Deleted = deleted,
                Message = failed.Count == 0
                    ? $"Example data cleared ({deleted} files). Your settings and license weren't touched."
                    : $"Removed {deleted} files; {failed.Count} couldn't be deleted."
            };
        });
    /// <summary>
    /// The same passphrase and salt always yield the same key, so a caller must supply the salt
    /// used the first time to get the key back.
    /// </summary>
    private static byte[] DeriveKek(string passphrase, byte[] salt)
    {
        using Argon2id argon = new Argon2id(Encoding.UTF8.GetBytes(passphrase))
        {
            Salt = salt,
            // 64 MiB, three passes, two lanes.
            MemorySize = 65536,
            Iterations = 3,
            DegreeOfParallelism = 2
        };
        // Requests 32 bytes of output, a 256-bit key.
        return argon.GetBytes(32);
    }
    /// <summary>
    /// Returns null both when the file is absent and when it cannot be read or parsed, so callers
    /// cannot tell those cases apart.
    /// </summary>
    private EncMarker? ReadEncMarker()
    {
        string path = Path.Combine(_dataFolder, EncMarkerFile);
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<EncMarker>(File.ReadAllText(path));
        }
        catch
        {
            return null;
        }
    }
    private void WriteEncMarker(EncMarker m)
    {
        // Creating the folder first lets the marker be written into a folder that does not exist
        // yet.
        Directory.CreateDirectory(_dataFolder);
        string body = JsonSerializer.Serialize(m);
        DurableFile.WriteAllTextAtomic(Path.Combine(_dataFolder, EncMarkerFile), body);
        // The marker this process wrote is the one its own writes check against (WriteRawAtomic).
        _encMarkerFingerprint = EncMarkerFingerprint();
    }
    private void DeleteEncMarker()
    {
        string path = Path.Combine(_dataFolder, EncMarkerFile);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    // From the older piece DataService.RetirementAccountHistory.Older.cs.
    public VestedRsuLedger LoadVestedRsuLedger()
    {
        // Quote characters only toggle the in-quotes flag and are dropped, so commas inside quotes
        // stay in the field: a,"b,c",d splits into a | b,c | d.
        static string[] Split(string line)
        {
            var result = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;
            foreach (char c in line)
            {
                if (c == '"') { inQuotes = !inQuotes; continue; }
                if (c == ',' && !inQuotes) { result.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(c);
            }
            result.Add(sb.ToString());
            return result.ToArray();
        }

        // With no imports folder or no matching files, the empty ledger is returned.
        var result = new VestedRsuLedger();
        var imports = Path.Combine(_dataFolder, "imports");
        if (!Directory.Exists(imports)) return result;

        // Searches the imports folder and every subfolder below it for SettledActivity_*.csv.
        var files = Directory.GetFiles(imports, "SettledActivity_*.csv", SearchOption.AllDirectories);
        if (files.Length == 0) return result;

        var lots = new List<VestedRsuLot>();
        var sales = new List<RsuSaleEvent>();
        var cashEvents = new List<(DateTime GrantDate, DateTime VestDate, decimal Cash)>();
        // These key sets let the same vest or cash row count only once when overlapping statement
        // files repeat it.
        var seenLotKeys = new HashSet<string>();
        var seenCashKeys = new HashSet<string>();

        // RSU vests (security proceeds) reference "GRANT DATE ... LAPSE DATE ... CB ..."
        var grantRegex = new System.Text.RegularExpressions.Regex(@"GRANT DATE (\d{2}/\d{2}/\d{4}).*?LAPSE DATE (\d{2}/\d{2}/\d{4}).*?CB (\d+\.\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // RSU cash dividends reference "GRANT DATE ... LAPSE DATE ..." without "CB"
        var cashRegex = new System.Text.RegularExpressions.Regex(@"GRANT DATE (\d{2}/\d{2}/\d{4}).*?LAPSE DATE (\d{2}/\d{2}/\d{4})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        foreach (var file in files)
        {
            var lines = File.ReadAllLines(file);
            // The first line of each file is taken as a header, so a file with only a header adds
            // nothing.
            if (lines.Length < 2) continue;

            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) continue;
                var vals = Split(line);
                // Rows need at least 13 columns. The code reads column 0 as the date, 5 as the
                // name, 6 as the statement type, 7 as the transaction type, 8 as the description,
                // 9 as a fixed-value test, 10 as quantity, 11 as price and 12 as cash.
                if (vals.Length < 13) continue;
                if (!DateTime.TryParse(vals[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var activityDate)) continue;

                var name = vals[5];
                var typeFromStatement = vals[6];
                var transType = vals[7];
                var description = vals[8];
                // A quantity or price that does not parse becomes zero; the price loses "$" and
                // "," first, so "$1,234.50" reads as 1234.50.
                if (!decimal.TryParse(vals[10], NumberStyles.Any, CultureInfo.InvariantCulture, out var qty)) qty = 0m;
                if (!decimal.TryParse(vals[11].Replace("$", "").Replace(",", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var price)) price = 0m;
                var cash = ParseMoney(vals[12]);

                // Row kinds rest on literal substrings in the name column: "5F6" for vest and cash
                // rows, and "83Z" (checked below) for sales.
                bool isRsu = name.Contains("5F6");
                bool isBofaOwner = vals[9] == "BAC";

                // Vest: positive quantity, SecurityTransactions, description matches
                if (isBofaOwner && qty > 0 && isRsu && typeFromStatement.Equals("SecurityTransactions", StringComparison.OrdinalIgnoreCase)
                    && description.Contains("RSU ACTIVITY", StringComparison.OrdinalIgnoreCase) && description.Contains("SHARES", StringComparison.OrdinalIgnoreCase))
                {
                    // A vest row without the full pattern is skipped. "GRANT DATE 02/15/2022 ...
                    // LAPSE DATE 02/15/2024 ... CB 123.45" gives grant Feb 15 2022, vest Feb 15
                    // 2024 and cost 123.45 per share, reading dates month first under the
                    // invariant culture.
                    var m = grantRegex.Match(description);
                    if (!m.Success) continue;
                    var grantDate = DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    var vestDate = DateTime.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    var cost = decimal.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);

                    var key = $"{vestDate:yyyyMMdd}|{grantDate:yyyyMMdd}|{qty}|{cost}";
                    if (!seenLotKeys.Add(key)) continue;

                    // The share count is truncated to a whole number, and the grant code comes
                    // from the grant year.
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
                    // This branch is reached only when the vest branch did not match, and it needs
                    // no cost-basis part in the description.
                    var m = cashRegex.Match(description);
                    if (!m.Success) continue;
                    var grantDate = DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    var vestDate = DateTime.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);

                    // The key leaves out the activity date, so equal amounts for the same grant
                    // and vest dates count once even on different days.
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
                    // Sales are deduplicated by date, whole-share quantity and price, using a
                    // linear scan over the sales kept so far; the negative quantity is stored as
                    // positive.
                    var gainKey = $"{activityDate:yyyyMMdd}|{(int)Math.Abs(qty)}|{price}";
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
            // Each cash event goes to the first lot with the same grant and vest dates. An event
            // with no such lot reaches none of the totals, because every total sums over lots.
            var lot = lots.FirstOrDefault(v => v.GrantDate == cash.GrantDate && v.VestDate == cash.VestDate);
            if (lot != null) lot.CashDividend += cash.Cash;
        }

        // Sorting by vest date, then grant date, makes the matching below oldest-lot-first.
        lots = lots.OrderBy(v => v.VestDate).ThenBy(v => v.GrantDate).ToList();
        sales = sales.OrderBy(s => s.SaleDate).ToList();

        // FIFO simulation: match sale tranches onto the oldest unsold lot
        var saleQueue = new Queue<(DateTime SaleDate, decimal UnitPrice, decimal Proceeds, int Remaining, decimal RemainingOriginalProceeds)>();
        foreach (var s in sales)
        {
            saleQueue.Enqueue((s.SaleDate, s.PricePerShare, s.Proceeds, s.Quantity, s.Proceeds));
        }

        // With no sales, a sentinel with zero shares remaining sends every lot to "Held".
        var current = saleQueue.Count > 0
            ? saleQueue.Dequeue()
            : (SaleDate: (DateTime?)null, UnitPrice: 0m, Proceeds: 0m, Remaining: 0, RemainingOriginalProceeds: 0m);
        for (int i = 0; i < lots.Count; i++)
        {
            var lot = lots[i];
            // Once the current sale is used up, the next one is taken; when the queue is empty,
            // each remaining lot is marked Held.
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
                // Proceeds are shared by remaining shares and remaining proceeds. For example, a
                // sale of 150 shares for 15,000 gives a 100-share lot 15000*100/150 = 10,000 and
                // leaves 50 shares and 5,000 for the next lot.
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
                // Continuing that example, a next lot of 80 shares gets alloc 50 and 5000*50/50 =
                // 5,000, so the lots get the sale's whole proceeds with no rounding left over.
                decimal proceeds = current.RemainingOriginalProceeds * (decimal)alloc / current.Remaining;
                lot.SoldProceeds = proceeds;
                lot.RealizedGainLoss = proceeds - (alloc * lot.CostBasisPerShare);
                // After a partial lot, the sale counts as used up, so the next lot starts from the
                // next queued sale.
                current = (current.SaleDate, current.UnitPrice, current.Proceeds, 0, 0m);
            }
        }

        result.Lots = lots;
        result.Sales = sales;
        // Share totals depend on the Disposition strings set above; the proceeds, gain and
        // dividend sums count unset values as zero.
        result.TotalHeldShares = lots.Where(l => l.Disposition == "Held").Sum(l => l.Quantity);
        result.TotalSoldShares = lots.Where(l => l.Disposition == "Sold" || l.Disposition == "Partially sold").Sum(l => l.Quantity);
        result.TotalRealizedProceeds = lots.Sum(l => l.SoldProceeds ?? 0m);
        result.TotalRealizedGainLoss = lots.Sum(l => l.RealizedGainLoss ?? 0m);
        result.TotalCashDividends = lots.Sum(l => l.CashDividend);

        return result;
    }
    /// <summary>
    /// The last two digits of the year, padded, then "BSS": 2022 gives "22BSS" and 2005 gives
    /// "05BSS".
    /// </summary>
    private static string GrantCodeForYear(int year) => $"{year % 100:00}BSS";
    /// <summary>
    /// Looks only in the top imports folder and picks the first path in sorted order. It returns an
    /// "imports/"-relative name, which is the form Load401kActivity passes to DataFileExists and
    /// ReadDataLines.
    /// </summary>
    private string? FirstImportMatching(string pattern)
    {
        var folder = Path.Combine(_dataFolder, "imports");
        if (!Directory.Exists(folder)) return null;
        var file = Directory.GetFiles(folder, pattern).OrderBy(f => f).FirstOrDefault();
        return file is null ? null : "imports/" + Path.GetFileName(file);
    }

    // From the older piece DataService.BalanceTransferPlans.Older.cs.
    private static string NormalizeDescription(string? s)
    {
        // Blank or null input gives "". Otherwise the text is trimmed, lowercased and each
        // whitespace run becomes one space, so "  Coffee\tShop " gives "coffee shop".
        if (string.IsNullOrWhiteSpace(s)) return "";
        return System.Text.RegularExpressions.Regex.Replace(s.Trim().ToLowerInvariant(), @"\s+", " ");
    }
    // Returns (inCount, dupCount, dupFlags) without writing.
    public (int inCount, int dupCount, bool[] dupFlags) PreviewLedgerAppend(
        IReadOnlyList<LedgerTransaction> candidates)
    {
        // Candidate hashes are added to the same set as the ledger's, so a hash that repeats
        // inside the batch is flagged from its second appearance on.
        var existing = new HashSet<string>(TransactionHashesWithOccurrences(LoadLedgerTransactions()));
        var candidateHashes = TransactionHashesWithOccurrences(candidates).ToList();
        // Flags line up with candidates by index, which needs TransactionHashesWithOccurrences to
        // give one hash per input in input order.
        var flags = new bool[candidates.Count];
        int inCount = 0, dupCount = 0;
        for (int i = 0; i < candidates.Count; i++)
        {
            bool dup = !existing.Add(candidateHashes[i]);
            flags[i] = dup;
            if (dup) dupCount++; else inCount++;
        }
        return (inCount, dupCount, flags);
    }

    // Like PreviewLedgerAppend, plus for each row that is not an exact duplicate the unmarked ledger rows it may
    // repeat from another source (what AppendLedgerTransactions refuses unless the overlaps were reviewed).
    public LedgerAppendReview PreviewLedgerAppendForReview(IReadOnlyList<LedgerTransaction> candidates)
    {
        // The ledger is loaded once here and used for both the hash set and the overlap scan.
        var ledger = LoadLedgerTransactions();
        var existing = new HashSet<string>(TransactionHashesWithOccurrences(ledger));
        var candidateHashes = TransactionHashesWithOccurrences(candidates).ToList();
        var overlaps = PossibleCrossSourceOverlapMatches(ledger, candidates);
        var flags = new bool[candidates.Count];
        int inCount = 0, dupCount = 0;
        for (int i = 0; i < candidates.Count; i++)
        {
            flags[i] = !existing.Add(candidateHashes[i]);
            // Exact duplicates have their overlap list emptied, so only rows that would be added
            // carry possible overlaps.
            if (flags[i]) { dupCount++; overlaps[i] = Array.Empty<LedgerTransaction>(); } else inCount++;
        }
        return new LedgerAppendReview(inCount, dupCount, flags, overlaps);
    }
    // ── Append account balance snapshots ────────────────────────────────────

    public void AppendAccountBalances(IEnumerable<AccountBalance> balances)
    {
        // The next id and the append happen inside one write lock, so the id is computed against
        // the file as it stands when written.
        WithDataWriteLock(() =>
        {
            bool fileExists = DataFileExists("account_balances.csv");
            // The next id is the largest saved id plus one, or 1 for no rows; for example, ids 3
            // and 7 give 8.
            int nextId = LoadAccountBalances().Select(b => b.BalanceId).DefaultIfEmpty().Max() + 1;

            var sw = new StringWriter();
            // The header goes out only when the file does not exist yet, so appends never repeat
            // it.
            if (!fileExists)
                sw.WriteLine("BalanceId,AccountId,AsOfDate,Balance,VestedBalance,LoanOutstanding,Source,Notes");
            foreach (var b in balances)
            {
                // Balances with an id of zero or less get fresh ids that are written back onto the
                // passed objects; positive ids are kept as given.
                if (b.BalanceId <= 0) b.BalanceId = nextId++;
                // Money columns use two decimals in the invariant culture, and null vested or loan
                // amounts become empty fields.
                WriteCsvRow(sw,
                    b.BalanceId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    b.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    b.AsOfDate.ToString("yyyy-MM-dd"),
                    b.Balance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    b.VestedBalance?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    b.LoanOutstanding?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    b.Source,
                    b.Notes);
            }
            AppendDataText("account_balances.csv", sw.ToString());
        });
    }
    // ── Private write helpers ───────────────────────────────────────────────

    private static decimal? ParseMoneyNullable(string s)
    {
        // Returns null for blank text or text that does not parse. "$", ",", and "~" are stripped
        // first, and NumberStyles.Any also accepts parentheses, so "~$1,200.50" gives 1200.50 and
        // "(45.00)" gives -45.
        if (string.IsNullOrWhiteSpace(s)) return null;
        return decimal.TryParse(s.Replace("$","").Replace(",","").Replace("~","").Trim(),
            System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }
    /// <summary>
    /// A field holding a comma, quote, CR or LF is wrapped in quotes with inner quotes doubled, and
    /// null becomes empty: He said "hi", ok is written as "He said ""hi"", ok".
    /// </summary>
    private static void WriteCsvRow(TextWriter w, params string[] fields)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < fields.Length; i++)
        {
            if (i > 0) sb.Append(',');
            var f = fields[i] ?? "";
            if (f.Contains(',') || f.Contains('"') || f.Contains('\n') || f.Contains('\r'))
            {
                sb.Append('"');
                sb.Append(f.Replace("\"", "\"\""));
                sb.Append('"');
            }
            else
                sb.Append(f);
        }
        w.WriteLine(sb.ToString());
    }
    public static IReadOnlyList<string> MonthlyBudgetGroups => BudgetGroups;

    // From the older piece DataService.EncMarkerModel.Older.cs.
    public record EquityImportResult(int GrantsAdded, int VestsAdded, int SalesAdded, int Skipped)
    {
        /// <summary>
        /// Skipped rows are not part of this total.
        /// </summary>
        public int TotalAdded => GrantsAdded + VestsAdded + SalesAdded;
    }
    /// <summary>
    /// Vest/grant event imported from a per-vest CSV. This format has one row per VEST EVENT
    /// and carries grant context (award code, grant date) alongside the vest-event fields.
    /// </summary>
    public class EquityVestImportRow
    {
        public string Ticker { get; set; } = "";
        public string AwardCode { get; set; } = "";
        public EquityGrantType GrantType { get; set; }
        public DateTime GrantDate { get; set; }
        public DateTime VestDate { get; set; }
        public decimal Shares { get; set; }
        /// <summary>FMV at vest event.</summary>
        public decimal? FmvAtVest { get; set; }
        /// <summary>Shares the broker sold at vest to cover taxes (or 0 if none).</summary>
        public decimal SharesWithheld { get; set; }
    }

    // From the older piece DataService.Equity.cs.
    public Retirement401kActivity Load401kActivity(string? fileName = null)
    {
        string[] Split(string line)
        {
            var parts = new List<string>();
            var buf = new StringBuilder();
            bool q = false;
            foreach (var ch in line)
            {
                if (ch == '"') { q = !q; continue; }
                if (ch == ',' && !q) { parts.Add(buf.ToString()); buf.Clear(); continue; }
                buf.Append(ch);
            }
            parts.Add(buf.ToString());
            return parts.ToArray();
        }

        var result = new Retirement401kActivity();
        // With no file name given, the first import named 401k_*.csv is used.
        fileName ??= FirstImportMatching("401k_*.csv");
        if (fileName == null || !DataFileExists(fileName)) return result;

        var path = ReadDataLines(fileName);
        // The data starts after the first line beginning "Date,Transaction", so any lines above it
        // are ignored.
        var headerIdx = -1;
        for (int i = 0; i < path.Length; i++)
            if (path[i].StartsWith("Date,Transaction", StringComparison.OrdinalIgnoreCase)) { headerIdx = i; break; }
        if (headerIdx < 0) return result; // malformed — soft no-op

        for (int i = headerIdx + 1; i < path.Length; i++)
        {
            var line = path[i];
            if (string.IsNullOrWhiteSpace(line)) continue;
            var p = Split(line);
            if (p.Length < 3) continue;
            // Dates must be exactly MM/dd/yyyy, and rows whose amount comes out as zero are
            // dropped.
            if (!DateTime.TryParseExact(p[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) continue;
            var type = (p[1] ?? "").Trim();
            var amt = ParseMoney(p[2]);
            if (amt == 0) continue;
            result.Transactions.Add(new Retirement401kTxn { Date = date, Transaction = type, Amount = amt });
        }

        // Median employee contribution as a salary-scale anchor.
        var contribAmts = result.Transactions
            .Where(t => t.Transaction.Equals("Contribution", StringComparison.OrdinalIgnoreCase))
            .Select(t => t.Amount)
            .OrderBy(a => a)
            .ToList();
        // Taking index Count/2 picks the upper middle value for an even count: [100, 200, 300,
        // 400] gives 300, so the true-up threshold is 600.
        var contribMedian = contribAmts.Count > 0 ? contribAmts[contribAmts.Count / 2] : 0m;
        var trueUpThreshold = contribMedian * 2m;

        // Months are keyed by their first day and sorted ascending, so the last entry of
        // MonthlyTotals is the latest month.
        foreach (var g in result.Transactions.GroupBy(t => new DateTime(t.Date.Year, t.Date.Month, 1)).OrderBy(g => g.Key))
        {
            var m = new Retirement401kMonth { Month = g.Key };
            foreach (var t in g)
            {
                var ttrim = t.Transaction;
                if (ttrim.Equals("Contribution", StringComparison.OrdinalIgnoreCase))
                {
                    // A contribution at or above the threshold counts as employer true-up and the
                    // rest as own contribution; a zero threshold sends every contribution to own.
                    if (trueUpThreshold > 0m && t.Amount >= trueUpThreshold)
                        m.EmployerTrueUp += t.Amount;
                    else
                        m.OwnContribution += t.Amount;
                }
                else if (ttrim.Equals("Loan Repayment", StringComparison.OrdinalIgnoreCase)) m.LoanRepayment += t.Amount;
                else if (ttrim.Equals("Dividend", StringComparison.OrdinalIgnoreCase)) m.Dividend += t.Amount;
                else if (ttrim.Equals("Additional Credits", StringComparison.OrdinalIgnoreCase)) m.AdditionalCredits += t.Amount;
                else if (ttrim.Equals("Fund Transfer", StringComparison.OrdinalIgnoreCase)) m.FundTransfer += t.Amount;
                else m.Other += t.Amount;
            }
            result.MonthlyTotals.Add(m);
        }

        // Median loan repayment per period.
        var loanAmts = result.Transactions
            .Where(t => t.Transaction.Equals("Loan Repayment", StringComparison.OrdinalIgnoreCase))
            .Select(t => t.Amount)
            .OrderBy(a => a)
            .ToList();
        result.MedianLoanRepaymentPerPeriod = loanAmts.Count > 0 ? loanAmts[loanAmts.Count / 2] : 0m;

        if (result.MonthlyTotals.Count > 0)
        {
            // The window is the latest month plus the 11 before it, so a latest month of June
            // starts the window at July of the previous year.
            var last12Cut = result.MonthlyTotals[^1].Month.AddMonths(-11);
            var trailing = result.MonthlyTotals.Where(m => m.Month >= last12Cut).ToList();
            result.Trailing12OwnContribution = trailing.Sum(m => m.OwnContribution);
            result.Trailing12EmployerTrueUp = trailing.Sum(m => m.EmployerTrueUp);
            result.Trailing12LoanRepayment = trailing.Sum(m => m.LoanRepayment);
            // Additional credits are counted with dividends in both the trailing and the
            // year-to-date totals.
            result.Trailing12Dividend = trailing.Sum(m => m.Dividend) + trailing.Sum(m => m.AdditionalCredits);
        }

        // Year-to-date follows the current calendar year from DateTime.Today, not the data's
        // latest month, so a file with no rows this year gives zeros.
        var yStart = new DateTime(DateTime.Today.Year, 1, 1);
        var ytd = result.MonthlyTotals.Where(m => m.Month >= yStart).ToList();
        result.YtdOwnContribution = ytd.Sum(m => m.OwnContribution);
        result.YtdEmployerTrueUp = ytd.Sum(m => m.EmployerTrueUp);
        result.YtdLoanRepayment = ytd.Sum(m => m.LoanRepayment);
        result.YtdDividend = ytd.Sum(m => m.Dividend) + ytd.Sum(m => m.AdditionalCredits);

        result.TrueUpThreshold = trueUpThreshold;

        return result;
    }
    /// <summary>
    /// Matching ignores case and trims spaces. An award-code match on the same ticker is tried
    /// first, then a same-ticker grant-date match, which is skipped for a default date. The first
    /// grant in list order wins, and null means neither step matched.
    /// </summary>
    private static int? MatchGrantId(List<EquityGrant> existing, string? ticker, DateTime grantDate, string? awardCode)
    {
        var t = (ticker ?? "").Trim();
        var code = (awardCode ?? "").Trim();
        if (code.Length > 0)
        {
            var byCode = existing.FirstOrDefault(g =>
                string.Equals((g.Ticker ?? "").Trim(), t, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(g.AwardCode)
                && string.Equals(g.AwardCode.Trim(), code, StringComparison.OrdinalIgnoreCase));
            if (byCode is not null) return byCode.GrantId;
        }
        if (grantDate != default)
        {
            var byDate = existing.FirstOrDefault(g =>
                string.Equals((g.Ticker ?? "").Trim(), t, StringComparison.OrdinalIgnoreCase)
                && g.GrantDate.Date == grantDate.Date);
            if (byDate is not null) return byDate.GrantId;
        }
        return null;
    }
}
