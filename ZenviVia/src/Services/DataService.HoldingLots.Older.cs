/*
 * Stores and reads cost-basis lots, security prices and insurance policies in CSV data files, and
 * builds holdings and insurance summaries from them. Each write runs inside WithDataWriteLock and
 * either rewrites a file or appends rows to it. After lots change, their summed quantity and cost
 * are written back to the matching holdings.csv rows. When the default prices file is asked for
 * and a SQLite read snapshot loads, prices come from that snapshot; otherwise they are parsed from
 * the flat file. The summary methods join holdings, prices and accounts by symbol and account id.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    // -----------------------------------------------------------------
    //  Cost-basis lots — creation, update, reconciliation, migration
    // -----------------------------------------------------------------

    public void DeleteHoldingLot(int lotId, string fileName = "holding_lots.csv")
    {
        // The lots are parsed first only to find the deleted lot's HoldingId, which the totals
        // resync needs afterwards; a missing file or an unknown lot id returns without writing.
        WithDataWriteLock(() =>
        {
            if (!DataFileExists(fileName)) return;
            var all = LoadHoldingLotsFromFlatFile(fileName);
            var lot = all.FirstOrDefault(l => l.LotId == lotId);
            if (lot is null) return;
            // Raw lines are edited rather than re-serialized, so comment lines, blank lines and
            // the other rows keep their exact text; the first line that is neither a comment nor
            // blank is kept as the header.
            var lines = ReadDataLines(fileName).ToList();
            var output = new List<string>();
            bool headerSkipped = false;
            foreach (var line in lines)
            {
                if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) { output.Add(line); continue; }
                if (!headerSkipped) { output.Add(line); headerSkipped = true; continue; }
                // Only the text before the first comma is compared, with quotes stripped, so a row
                // starting `"7",3,...` or `7,3,...` matches lotId 7; every row with that id is
                // dropped.
                var firstField = line.Split(',', 2)[0].Trim().Trim('"');
                if (firstField == lotId.ToString(CultureInfo.InvariantCulture)) continue;
                output.Add(line);
            }
            WriteDataLines(fileName, output);
            // Runs after the write so the sums come from the remaining lots; if the holding has no
            // lots left, the sync returns early and holdings.csv keeps its previous totals.
            SyncHoldingTotalsFromLots(lot.HoldingId);
        });
    }

    /// <summary>
    /// Unlike DeleteHoldingLot, this re-serializes the whole file from parsed lots, so comment and
    /// blank lines are not kept and rows come out ordered by LotId in fixed number formats.
    /// </summary>
    private void DeleteLotsForHolding(int holdingId, string fileName = "holding_lots.csv")
    {
        WithDataWriteLock(() =>
        {
            if (!DataFileExists(fileName)) return;
            var all = LoadHoldingLotsFromFlatFile(fileName);
            var kept = all.Where(l => l.HoldingId != holdingId).ToList();
            // Equal counts mean no lot belonged to the holding, so the file is left untouched.
            if (kept.Count == all.Count) return;
            var sb = new StringBuilder();
            sb.AppendLine(HoldingLotsHeader);
            // Quantity keeps up to six decimals without trailing zeros and cost always has two,
            // e.g. 1.50m becomes "1.5" and 100m becomes "100.00"; dates are written as yyyy-MM-dd.
            foreach (var l in kept.OrderBy(l => l.LotId))
                sb.AppendLine(string.Join(",",
                    l.LotId.ToString(CultureInfo.InvariantCulture),
                    l.HoldingId.ToString(CultureInfo.InvariantCulture),
                    l.Quantity.ToString("0.######", CultureInfo.InvariantCulture),
                    l.CostBasisTotal.ToString("0.00", CultureInfo.InvariantCulture),
                    l.PurchaseDate.ToString("yyyy-MM-dd"),
                    CsvEscape(l.Notes ?? "")));
            WriteDataText(fileName, sb.ToString());
        });
    }

    /// <summary>
    /// Replaces every lot of the holding with one lot carrying ImportedSnapshotLotMarker in Notes;
    /// a default asOfDate becomes today. The delete and the save run as two separate calls.
    /// </summary>
    private void ReplaceImportedSnapshotLot(int holdingId, decimal quantity, decimal costBasisTotal, DateTime asOfDate)
    {
        DeleteLotsForHolding(holdingId);
        SaveHoldingLot(new HoldingLot
        {
            HoldingId = holdingId,
            Quantity = quantity,
            CostBasisTotal = costBasisTotal,
            PurchaseDate = asOfDate == default ? DateTime.Today : asOfDate,
            Notes = ImportedSnapshotLotMarker,
        });
    }

    /// <summary>
    /// Sums the holding's lots and writes both totals into each holdings.csv row with that
    /// HoldingId, e.g. lots of 10 @ 1000.00 and 5 @ 600.5 give Quantity "15" and CostBasisTotal
    /// "1600.50".
    /// </summary>
    private void SyncHoldingTotalsFromLots(int holdingId)
    {
        var lots = LoadHoldingLotsFromFlatFile().Where(l => l.HoldingId == holdingId).ToList();
        if (lots.Count == 0) return;
        decimal totalQty = lots.Sum(l => l.Quantity);
        decimal totalCost = lots.Sum(l => l.CostBasisTotal);
        UpdateCsvRows("holdings.csv",
            row => row.GetValueOrDefault("HoldingId", "") == holdingId.ToString(CultureInfo.InvariantCulture),
            row =>
            {
                row["Quantity"]        = totalQty.ToString("0.######", CultureInfo.InvariantCulture);
                row["CostBasisTotal"] = totalCost.ToString("0.00", CultureInfo.InvariantCulture);
            });
    }

    /// Append a migration lot for any holding that doesn't already have one.
    /// Marks migrated lots with "migrated-from-holding" in Notes so the UI can
    /// distinguish them from user-entered purchases.
    private void AttachLotsAndMigrate(List<Holding> holdings)
    {
        // The whole pass runs under the write lock; existing lots are grouped per holding and
        // ordered by purchase date before they are attached.
        WithDataWriteLock(() => {
        if (holdings.Count == 0) return;
        EnsureCsv("holding_lots.csv", HoldingLotsHeader);
        var allLots = LoadHoldingLotsFromFlatFile();
        var byHolding = allLots.GroupBy(l => l.HoldingId)
                               .ToDictionary(g => g.Key,
                                             g => g.OrderBy(l => l.PurchaseDate).ToList());

        // New ids start one past the highest existing LotId and rise with each synthesized lot, so
        // lots 1, 2 and 5 lead to new ids 6, 7 and so on.
        int nextId = allLots.Count == 0 ? 1 : allLots.Max(l => l.LotId) + 1;

        foreach (var h in holdings)
        {
            // A holding that already has lots gets its in-memory quantity and cost replaced by the
            // lot sums; holdings.csv itself is not rewritten here.
            if (byHolding.TryGetValue(h.HoldingId, out var hl) && hl.Count > 0)
            {
                // Already has lots — reconcile totals.
                h.Lots = hl;
                h.Quantity       = hl.Sum(l => l.Quantity);
                h.CostBasisTotal = hl.Sum(l => l.CostBasisTotal);
                continue;
            }
            // Skip true zero-quantity holdings (user hasn't entered a position).
            if (h.Quantity == 0m && h.CostBasisTotal == 0m) continue;

            // Synthesize a single migration lot, append to holding_lots.csv directly.
            var lot = new HoldingLot
            {
                LotId          = nextId++,
                HoldingId      = h.HoldingId,
                Quantity       = h.Quantity,
                CostBasisTotal = h.CostBasisTotal,
                PurchaseDate   = h.AsOfDate == default ? DateTime.Today : h.AsOfDate,
                Notes          = MigratedHoldingLotMarker,
            };
            // The row uses the same number and date formats as DeleteLotsForHolding, so both
            // writers produce matching rows.
            AppendCsvRow("holding_lots.csv", new Dictionary<string, string>
            {
                ["LotId"]          = lot.LotId.ToString(CultureInfo.InvariantCulture),
                ["HoldingId"]      = lot.HoldingId.ToString(CultureInfo.InvariantCulture),
                ["Quantity"]       = lot.Quantity.ToString("0.######", CultureInfo.InvariantCulture),
                ["CostBasisTotal"] = lot.CostBasisTotal.ToString("0.00", CultureInfo.InvariantCulture),
                ["PurchaseDate"]   = lot.PurchaseDate.ToString("yyyy-MM-dd"),
                ["Notes"]          = lot.Notes,
            });
            // The holding's in-memory lot list holds only the new lot.
            h.Lots = new List<HoldingLot> { lot };
        }
        }); // end WithDataWriteLock
    }


    /// <summary>
    /// The snapshot is used only when the default prices file is requested and the snapshot loads;
    /// every other case parses the CSV.
    /// </summary>
    public List<SecurityPrice> LoadPrices(string fileName = "prices.csv")
    {
        if (IsDefaultPersonalSqliteReadFile(fileName, "prices.csv") &&
            TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
        {
            return snapshot.Prices.Select(CopyPersonalSecurityPrice).ToList();
        }

        return LoadPricesFromFlatFile(fileName);
    }

    private List<SecurityPrice> LoadPricesFromFlatFile(string fileName = "prices.csv")
    {
        var result = new List<SecurityPrice>();
        if (!DataFileExists(fileName)) return result;
        // Missing fields and bad data are ignored instead of throwing, values are trimmed, and
        // lines starting with '#' are skipped as comments.
        var cfg = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            BadDataFound = null,
            TrimOptions = TrimOptions.Trim,
            Comment = '#',
            AllowComments = true,
        };
        using var sr = new StringReader(ReadDataText(fileName));
        using var csv = new CsvReader(sr, cfg);
        // The first Read plus ReadHeader binds column names, so the GetField calls below look
        // fields up by header name.
        csv.Read();
        csv.ReadHeader();
        while (csv.Read())
        {
            // Symbols are normalized to trimmed upper case; rows with a blank symbol are skipped.
            var sym = (csv.GetField("Symbol") ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(sym)) continue;
            // The TryParse result is ignored, so an unparseable LastUpdated leaves lu at
            // default(DateTime).
            DateTime.TryParse(csv.GetField("LastUpdated"), CultureInfo.InvariantCulture,
                              DateTimeStyles.None, out var lu);
            result.Add(new SecurityPrice
            {
                Symbol      = sym,
                Price       = ParseMoney(csv.GetField("Price")),
                LastUpdated = lu,
                Source      = csv.GetField("Source") ?? "manual",
            });
        }
        return result;
    }

    /// Upsert a single symbol's price. Keyed on Symbol — calling SavePrice for an
    /// existing symbol updates Price/LastUpdated/Source in place; new symbols append.
    public void SavePrice(SecurityPrice p, string fileName = "prices.csv")
    {
        // Upserts one symbol's price under the write lock, creating the file with its header first
        // if it is absent.
        WithDataWriteLock(() =>
        {
            EnsureCsv(fileName, PricesHeader);
            var sym = (p.Symbol ?? "").Trim().ToUpperInvariant();
            // A blank symbol writes nothing, though the file may already have been created above.
            if (string.IsNullOrEmpty(sym)) return;

            var existing = LoadPricesFromFlatFile(fileName);
            // The existence check runs on the parsed file case-insensitively; a new symbol is
            // appended with the price at four decimals, a default LastUpdated replaced by UtcNow
            // in round-trip "o" format, and a blank Source stored as "manual".
            if (!existing.Any(e => string.Equals(e.Symbol, sym, StringComparison.OrdinalIgnoreCase)))
            {
                AppendCsvRow(fileName, new Dictionary<string, string>
                {
                    ["Symbol"]      = sym,
                    ["Price"]       = p.Price.ToString("0.0000", CultureInfo.InvariantCulture),
                    ["LastUpdated"] = (p.LastUpdated == default ? DateTime.UtcNow : p.LastUpdated).ToString("o", CultureInfo.InvariantCulture),
                    ["Source"]      = string.IsNullOrWhiteSpace(p.Source) ? "manual" : p.Source,
                });
                return;
            }

            // Every row whose trimmed symbol matches is updated, so duplicate rows for one symbol
            // all receive the same values.
            UpdateCsvRows(fileName,
                row => string.Equals(row.GetValueOrDefault("Symbol", "").Trim(), sym, StringComparison.OrdinalIgnoreCase),
                row =>
                {
                    row["Price"]       = p.Price.ToString("0.0000", CultureInfo.InvariantCulture);
                    row["LastUpdated"] = (p.LastUpdated == default ? DateTime.UtcNow : p.LastUpdated).ToString("o", CultureInfo.InvariantCulture);
                    row["Source"]      = string.IsNullOrWhiteSpace(p.Source) ? "manual" : p.Source;
                });
        });
    }

    /// <summary>
    /// Returns true when the trimmed notes equal either lot marker, ignoring case; null notes count
    /// as empty and return false.
    /// </summary>
    public static bool IsStandInLotDate(string lotNotes)
    {
        var notes = (lotNotes ?? "").Trim();
        return string.Equals(notes, ImportedSnapshotLotMarker, StringComparison.OrdinalIgnoreCase)
            || string.Equals(notes, MigratedHoldingLotMarker, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsTaxAdvantagedForHarvest(Account a)
    {
        if (a == null) return false;
        // An AccountType that starts with "Retirement" decides the result without the word probe.
        if ((a.AccountType ?? "").StartsWith("Retirement", StringComparison.OrdinalIgnoreCase)) return true;
        // Phrase-aware probe: concatenated subtypes ("403b", "roth ira") miss when the
        // input wrote them with spaces. Reduce to lowercase words separated by single spaces.
        var raw = $"{a.AccountType} {a.AccountSubtype} {a.AccountName} {a.Institution}";
        // Every non-alphanumeric character becomes a space, then words are rejoined with single
        // spaces and padded at both ends, so a subtype "401(k)" becomes " 401 k " and matches the
        // " 401 k " marker.
        var probe = new string(raw.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ').ToArray());
        var words = probe.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var joined = " " + string.Join(" ", words) + " ";
        // Markers padded with spaces only match whole words, so " sep " does not match "separate";
        // unpadded markers such as "roth" or "annuity" match anywhere in the joined text,
        // including inside longer words.
        string[] markers = [" ira ", "roth", " 401 k ", "401k", " 403 b ", "403b",
                            " 457 ", " tsp ", " sep ", " simple ", "pension",
                            " hsa ", "health savings", "thrift savings", "keogh", "profit sharing",
                            "defined benefit", "cash balance", " 529 ", "coverdell", " esa ",
                            "annuity", " able "];
        return markers.Any(m => joined.Contains(m));
    }


    /// <summary>
    /// Builds per-account groups of priced holdings for the effective partner, along with the full
    /// price list.
    /// </summary>
    public HoldingsSummary GetHoldingsSummary(string partnerShortName = null)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        var holdings = LoadHoldings("holdings.csv");
        var prices = LoadPrices("prices.csv");
        var accountsList = LoadAccounts();
        // Duplicate AccountIds, or symbols that differ only by case in the next dictionary, make
        // ToDictionary throw.
        var accounts = accountsList.ToDictionary(a => a.AccountId);
        // A null result means no owner filter is applied below.
        var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
        var priceMap = prices.ToDictionary(p => p.Symbol, p => p, StringComparer.OrdinalIgnoreCase);

        // decorate every holding + lot with the latest price — this is the "display" value
        foreach (var h in holdings)
            if (priceMap.TryGetValue(h.Symbol, out var pp))
            {
                // Holdings with no price entry keep whatever price fields LoadHoldings gave them;
                // lots of a priced holding get the same price.
                h.CurrentPrice = pp.Price;
                h.PriceAsOf = pp.LastUpdated;
                h.PriceSource = pp.Source;
                foreach (var lot in h.Lots) lot.CurrentPrice = pp.Price;
            }

        // Holdings whose account is not loaded are dropped before the visibility filter; each
        // group lists holdings by market value descending then symbol, and groups are ordered by
        // their total market value.
        var groups = holdings
            .Where(h => accounts.ContainsKey(h.AccountId))
            .Where(h => visibleIds is null || visibleIds.Contains(h.AccountId))
            .GroupBy(h => h.AccountId)
            .Select(g => new HoldingsAccountGroup
            {
                Account = accounts[g.Key],
                Holdings = g.OrderByDescending(h => h.MarketValue).ThenBy(h => h.Symbol).ToList(),
            })
            .OrderByDescending(g => g.TotalMarketValue)
            .ToList();

        return new HoldingsSummary { Groups = groups, Prices = prices };
    }

    /// <summary>
    /// Vehicle account id → market value (sum of quantity × current price per
    /// symbol). Used by the net-worth aggregator. Holdings whose symbol has no
    /// price entry contribute 0 to the value but still drive a "missing prices"
    /// flag so the dashboard can warn rather than silently understate.
    /// </summary>
    public Dictionary<int, AccountHoldingsSnapshot> GetHoldingsValueByAccount()
    {
        // Unlike GetHoldingsSummary, no owner or visibility filter applies, and holdings whose
        // account is not loaded are still counted.
        var holdings = LoadHoldings("holdings.csv");
        if (holdings.Count == 0) return new();
        var prices = LoadPrices("prices.csv").ToDictionary(p => p.Symbol, p => p, StringComparer.OrdinalIgnoreCase);
        return holdings
            .GroupBy(h => h.AccountId)
            .ToDictionary(g => g.Key, g =>
            {
                decimal value = 0m;
                bool allPriced = true;
                DateTime? newest = null;
                foreach (var h in g)
                {
                    // A zero or negative price is treated like a missing one: the holding adds
                    // nothing and clears AllPriced, but still counts in HoldingCount.
                    if (!prices.TryGetValue(h.Symbol, out var pp) || pp.Price <= 0m)
                    {
                        allPriced = false;
                        continue;
                    }
                    // Value accumulates unrounded and is rounded once at the end, e.g. 10 × 12.345
                    // = 123.45.
                    value += h.Quantity * pp.Price;
                    // Only priced holdings set the newest timestamp, so a group with no usable
                    // prices reports null.
                    if (newest is null || pp.LastUpdated > newest) newest = pp.LastUpdated;
                }
                return new AccountHoldingsSnapshot
                {
                    AccountId           = g.Key,
                    MarketValue         = Math.Round(value, 2),
                    AllPriced           = allPriced,
                    HoldingCount        = g.Count(),
                    MostRecentPriceUpdate = newest,
                };
            });
    }

    // -----------------------------------------------------------------
    //  Lot attachment + holding migration for portfolio schema
    // -----------------------------------------------------------------

    public void EnsureCsv(string fileName, string headerLine)
    {
        // Creates the file holding only the header when it is absent; an existing file is not
        // checked or changed.
        WithDataWriteLock(() =>
        {
            if (DataFileExists(fileName)) return;
            WriteDataText(fileName, headerLine + Environment.NewLine);
        });
    }

    private void EnsureHoldingsSchemaUpToDate(string fileName)
    {
        WithDataWriteLock(() =>
        {
            if (!DataFileExists(fileName)) return;
            var lines = ReadDataLines(fileName).ToList();
            // The header is taken as the first line that is neither a comment nor blank.
            var headerIdx = lines.FindIndex(l => !l.StartsWith("#") && !string.IsNullOrWhiteSpace(l));
            if (headerIdx < 0) return;
            // A substring match on the header, ignoring case, makes the upgrade run at most once
            // per file.
            if (lines[headerIdx].Contains("AssetClass", StringComparison.OrdinalIgnoreCase)) return;
            lines[headerIdx] = lines[headerIdx] + ",AssetClass";
            for (int i = headerIdx + 1; i < lines.Count; i++)
            {
                // Each data row gets a trailing empty field so its column count matches the
                // extended header; comment and blank lines stay as they are.
                if (!lines[i].StartsWith("#") && !string.IsNullOrWhiteSpace(lines[i]))
                    lines[i] = lines[i] + ",";
            }
            WriteDataLines(fileName, lines);
        });
    }

    public List<InsurancePolicy> LoadInsurancePolicies()
    {
        // Rows without a positive id, provider or policy name are dropped; policies without a
        // renewal date sort last because they use DateTime.MaxValue.
        return ReadCsv(InsurancePoliciesFile)
            .Select(r => new InsurancePolicy
            {
                PolicyId = ParseHouseholdInt(r.GetValueOrDefault("PolicyId", "")),
                PolicyType = r.GetValueOrDefault("PolicyType", ""),
                Provider = r.GetValueOrDefault("Provider", ""),
                PolicyName = r.GetValueOrDefault("PolicyName", ""),
                RenewalDate = ParseDate(r.GetValueOrDefault("RenewalDate", "")),
                PremiumAmount = ParseMoney(r.GetValueOrDefault("PremiumAmount", "")),
                PremiumCadence = r.GetValueOrDefault("PremiumCadence", ""),
                Deductible = ParseMoney(r.GetValueOrDefault("Deductible", "")),
                CoverageSummary = r.GetValueOrDefault("CoverageSummary", ""),
                AgentOrContact = r.GetValueOrDefault("AgentOrContact", ""),
                DocumentLocation = r.GetValueOrDefault("DocumentLocation", ""),
                Notes = r.GetValueOrDefault("Notes", ""),
                CreatedAtUtc = ParseUtc(r.GetValueOrDefault("CreatedAtUtc", "")) ?? default,
                UpdatedAtUtc = ParseUtc(r.GetValueOrDefault("UpdatedAtUtc", "")) ?? default,
            })
            .Where(p => p.PolicyId > 0 || !string.IsNullOrWhiteSpace(p.Provider) || !string.IsNullOrWhiteSpace(p.PolicyName))
            .OrderBy(p => p.RenewalDate ?? DateTime.MaxValue)
            .ThenBy(p => p.Provider, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.PolicyName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public InsuranceInventoryReport GetInsuranceInventory(DateTime? asOf = null)
    {
        // Only the date part is kept, so every comparison below is by whole day.
        var today = (asOf ?? DateTime.Today).Date;

        var policies = SafeList(LoadInsurancePolicies);
        // The renewal-soon window runs from 30 days back to 90 days ahead, both ends included, so
        // a renewal 20 days ago counts as soon but cannot be NextRenewal.
        var soonEnd = today.AddDays(90);
        var soonStart = today.AddDays(-30);

        // NextRenewal is the earliest policy renewing today or later, or null when none qualify;
        // the premium estimate sums AnnualPremium over all loaded policies.
        return new InsuranceInventoryReport
        {
            AsOf = today,
            Policies = policies,
            NextRenewal = policies
                .Where(p => p.RenewalDate.HasValue && p.RenewalDate.Value.Date >= today)
                .OrderBy(p => p.RenewalDate)
                .FirstOrDefault(),
            RenewalSoonCount = policies.Count(p =>
                p.RenewalDate.HasValue && p.RenewalDate.Value.Date >= soonStart && p.RenewalDate.Value.Date <= soonEnd),
            MissingEssentialsCount = policies.Count(p => p.MissingEssentials),
            AnnualPremiumEstimate = policies.Sum(p => p.AnnualPremium),
        };
    }
}
